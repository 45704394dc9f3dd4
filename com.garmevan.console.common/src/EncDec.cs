///<summary>
///Encrypts and decrypts strings and files.
///</summary>
public class EncDec
{
    //Encrypt a byte array into a byte array using a key and an IV 
    public static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
    {
        // The ciphertext collects in this in-memory stream. It is read out only after the crypto
        // stream has been closed, because the final block is not written until then.
        var ms = new System.IO.MemoryStream();
        // Rijndael.Create gives the framework defaults of a 128-bit block, CBC mode and PKCS7
        // padding. Any other code that reads this output must use the same three settings.
        var alg = System.Security.Cryptography.Rijndael.Create();
        // Key must be 16, 24 or 32 bytes and IV must be 16 bytes to match the default block size.
        // Any other length makes these setters throw a CryptographicException before anything is
        // encrypted.
        alg.Key = Key;
        alg.IV = IV;
        // In Write mode, bytes pushed into cs are encrypted and forwarded to ms in whole 16-byte
        // blocks. A trailing partial block is held back inside cs.
        var cs = new System.Security.Cryptography.CryptoStream(ms, alg.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
        cs.Write(clearData, 0, clearData.Length);
        // Closing pads and flushes the last block, so the output is always the input length
        // rounded up to the next multiple of 16, plus a full block when it is already a multiple.
        // For example, 20 bytes gives 32, 16 bytes gives 32, and 0 bytes gives 16. Closing cs also
        // closes ms.
        cs.Close();
        // MemoryStream.ToArray still returns the written bytes after the stream has been closed,
        // which is why it can be called here after cs.Close.
        byte[] encryptedData = ms.ToArray();
        return encryptedData;
    }

    //Encrypt a string into a string using a password 
    //Uses Encrypt(byte[], byte[], byte[])

    public static string Encrypt(string clearText, string Password)
    {
        // First we need to turn the input string into a byte array. 
        var clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);

        // Then, we need to turn the password into Key and IV 
        // We are using salt to make it harder to guess our key 
        // using a dictionary attack - 
        // trying to guess a password by enumerating all possible words. 
        var pdb = new System.Security.Cryptography.PasswordDeriveBytes(Password, new byte[] { 0x53, 0x61, 0x6C, 0x74, 0x50, 0x6C, 0x61, 0x63, 0x65, 0x68, 0x6F, 0x6C, 0x64 });

        // Now get the key/IV and do the encryption using the 
        // function that accepts byte arrays. 
        // Using PasswordDeriveBytes object we are first getting 
        // 32 bytes for the Key 
        // (the default Rijndael key length is 256bit = 32bytes) 
        // and then 16 bytes for the IV. 
        // IV should always be the block size, which is by default 
        // 16 bytes (128 bit) for Rijndael. 
        // If you are using DES/TripleDES/RC2 the block size is 
        // 8 bytes and so should be the IV size. 
        // You can also read KeySize/BlockSize properties off 
        // the algorithm to find out the sizes. 
        var encryptedData = Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));

        // Now we need to turn the resulting byte array into a string. 
        // A common mistake would be to use an Encoding class for that. 
        // It does not work 
        // because not all byte values can be represented by characters. 
        // We are going to be using Base64 encoding. 
        // That is designed exactly for what we are trying to do. 
        return System.Convert.ToBase64String(encryptedData);
    }
    //Encrypt bytes into bytes using a password 
    //    Uses Encrypt(byte[], byte[], byte[]) 

    public static byte[] Encrypt(byte[] clearData, string Password)
    {
        // We need to turn the password into Key and IV. 
        // We are using salt to make it harder to guess our key 
        // using a dictionary attack - 
        // trying to guess a password by enumerating all possible words. 
        var pdb = new System.Security.Cryptography.PasswordDeriveBytes(Password, new byte[] { 0x53, 0x61, 0x6C, 0x74, 0x50, 0x6C, 0x61, 0x63, 0x65, 0x68, 0x6F, 0x6C, 0x64 });

        // Now get the key/IV and do the encryption using the function 
        // that accepts byte arrays. 
        // Using PasswordDeriveBytes object we are first getting 32 bytes for the Key 
        // (the default Rijndael key length is 256bit = 32bytes) 
        // and then 16 bytes for the IV. 
        // IV should always be the block size, which is by default 
        // 16 bytes (128 bit) for Rijndael. 
        // If you are using DES/TripleDES/RC2 the block size is 8 bytes 
        // and so should be the IV size. 
        // You can also read KeySize/BlockSize properties off the algorithm 
        // to find out the sizes. 
        return Encrypt(clearData, pdb.GetBytes(32), pdb.GetBytes(16));
    }

    //Encrypt a file into another file using a password 

    public static void Encrypt(string fileIn, string fileOut, string Password)
    {

        // First we are going to open the file streams 
        var fsIn = new System.IO.FileStream(fileIn, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        // FileMode.Create replaces any existing fileOut. If fileIn and fileOut name the same file,
        // this open throws an IOException, because fsIn was opened sharing read access only.
        var fsOut = new System.IO.FileStream(fileOut, System.IO.FileMode.Create, System.IO.FileAccess.Write);

        // Then we are going to derive a Key and an IV from 
        // the Password and create an algorithm 
        var pdb = new System.Security.Cryptography.PasswordDeriveBytes(Password, new byte[] { 0x53, 0x61, 0x6C, 0x74, 0x50, 0x6C, 0x61, 0x63, 0x65, 0x68, 0x6F, 0x6C, 0x64 });
        // A fresh PasswordDeriveBytes is built per call, so the same password always yields the
        // same key and IV. Reusing one instance across calls would hand out different bytes each
        // time.
        var alg = System.Security.Cryptography.Rijndael.Create();

        // The first 32 derived bytes become the key and the next 16 the IV, the same order the
        // string and byte[] overloads use. So a file written here decrypts with Decrypt(byte[],
        // string) applied to its whole contents, and the reverse also holds.
        alg.Key = pdb.GetBytes(32);
        // Swapping the two GetBytes calls, or asking for a different key length first, would
        // produce a different key and IV. Files and strings encrypted by the other methods could
        // then no longer be decrypted.
        alg.IV = pdb.GetBytes(16);

        // Now create a crypto stream through which we are going 
        // to be pumping data. 
        // Our fileOut is going to be receiving the encrypted bytes. 
        var cs = new System.Security.Cryptography.CryptoStream(fsOut, alg.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);

        // Now will will initialize a buffer and will be processing 
        // the input file in chunks. 
        // This is done to avoid reading the whole file (which can 
        // be huge) into memory. 
        var bufferLen = 4096;
        // The chunk size affects only memory use. The CryptoStream buffers across writes, so the
        // ciphertext is the same whatever bufferLen is.
        var buffer = new byte[bufferLen];
        // bytesRead can be less than bufferLen on any read, which is why each write passes
        // bytesRead rather than the buffer length.
        int bytesRead;

        // Read returns 0 only at end of file, and that last pass writes zero bytes, which does
        // nothing. A 10000-byte file is read as 4096, 4096, 1808 and then 0. Because 10000 is an
        // exact multiple of 16, cs.Close adds a full padding block and fileOut ends up 10016
        // bytes.
        do
        {
            // read a chunk of data from the input file 
            bytesRead = fsIn.Read(buffer, 0, bufferLen);

            // encrypt it 
            cs.Write(buffer, 0, bytesRead);
        } while (!(bytesRead == 0));

        // close everything 
        cs.Close();
        // this will also close the unrelying fsOut stream
        fsIn.Close();
    }

    //Decrypt a byte array into a byte array using a key and an IV 
    public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
    {
        // Mirrors Encrypt(byte[], byte[], byte[]) with the same defaults. Key and IV must be
        // exactly the bytes used when the data was encrypted.
        var ms = new System.IO.MemoryStream();
        var alg = System.Security.Cryptography.Rijndael.Create();

        // The same length rules as in Encrypt apply: a 16, 24 or 32-byte key and a 16-byte IV.
        alg.Key = Key;
        alg.IV = IV;
        // In decrypt mode, cs holds back the last block until it is closed, so that the padding
        // can be checked and stripped before anything reaches ms.
        var cs = new System.Security.Cryptography.CryptoStream(ms, alg.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);

        // cipherData is expected to be a whole number of 16-byte blocks, as Encrypt always
        // produces.
        cs.Write(cipherData, 0, cipherData.Length);

        // Padding is validated and removed here. A wrong key, or input whose length is not a
        // multiple of 16, usually surfaces at this point as a CryptographicException.
        cs.Close();

        // The result is the ciphertext length minus the padding. For example, the 32 bytes
        // produced from a 20-byte message come back as those 20 bytes.
        byte[] decryptedData = ms.ToArray();

        return decryptedData;
    }
    //Decrypt a string into a string using a password 
    //    Uses Decrypt(byte[], byte[], byte[]) 

    public static string Decrypt(string cipherText, string Password)
    {
        // First we need to turn the input string into a byte array. 
        // We presume that Base64 encoding was used 
        var cipherBytes = System.Convert.FromBase64String(cipherText);

        // Then, we need to turn the password into Key and IV 
        // We are using salt to make it harder to guess our key 
        // using a dictionary attack - 
        // trying to guess a password by enumerating all possible words. 
        var pdb = new System.Security.Cryptography.PasswordDeriveBytes(Password, new byte[] { 0x53, 0x61, 0x6C, 0x74, 0x50, 0x6C, 0x61, 0x63, 0x65, 0x68, 0x6F, 0x6C, 0x64 });

        // Now get the key/IV and do the Decryption using 
        // the function that accepts byte arrays. 
        // Using PasswordDeriveBytes object we are first getting 
        // 32 bytes for the Key 
        // (the default Rijndael key length is 256bit = 32bytes) 
        // and then 16 bytes for the IV. 
        // IV should always be the block size, which is by default 
        // 16 bytes (128 bit) for Rijndael. 
        // If you are using DES/TripleDES/RC2 the block size is 
        // 8 bytes and so should be the IV size. 
        // You can also read KeySize/BlockSize properties off the 
        // algorithm to find out the sizes. 
        var decryptedData = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));

        // Now we need to turn the resulting byte array back into 
        // the original Unicode string. 
        return System.Text.Encoding.Unicode.GetString(decryptedData);
    }

    //Decrypt bytes into bytes using a password 
    //    Uses Decrypt(byte[], byte[], byte[]) 

    public static byte[] Decrypt(byte[] cipherData, string Password)
    {
        // We need to turn the password into Key and IV. 
        // We are using salt to make it harder to guess our key 
        // using a dictionary attack - 
        // trying to guess a password by enumerating all possible words. 
        var pdb = new System.Security.Cryptography.PasswordDeriveBytes(Password, new byte[] { 0x53, 0x61, 0x6C, 0x74, 0x50, 0x6C, 0x61, 0x63, 0x65, 0x68, 0x6F, 0x6C, 0x64 });

        // Now get the key/IV and do the decryption using 
        // the function that accepts byte arrays. 
        // Using PasswordDeriveBytes object we are first 
        // getting 32 bytes for the Key 
        // (the default Rijndael key length is 256bit = 32bytes) 
        // and then 16 bytes for the IV. 
        // IV should always be the block size, which is by default 
        // 16 bytes (128 bit) for Rijndael. 
        // If you are using DES/TripleDES/RC2 the block size is 8 
        // bytes and so should be the IV size. 
        // You can also read KeySize/BlockSize properties off the 
        // algorithm to find out the sizes. 

        return Decrypt(cipherData, pdb.GetBytes(32), pdb.GetBytes(16));
    }

    //Decrypt a file into another file using a password 

    public static void Decrypt(string fileIn, string fileOut, string Password)
    {

        // First we are going to open the file streams 
        var fsIn = new System.IO.FileStream(fileIn, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        // FileMode.Create truncates any existing fileOut before a single byte has been decrypted.
        // A failure later in the method therefore leaves a partial or empty output file.
        var fsOut = new System.IO.FileStream(fileOut, System.IO.FileMode.Create, System.IO.FileAccess.Write);

        // Then we are going to derive a Key and an IV from the Password and create an algorithm 
        var pdb = new System.Security.Cryptography.PasswordDeriveBytes(Password, new byte[] { 0x53, 0x61, 0x6C, 0x74, 0x50, 0x6C, 0x61, 0x63, 0x65, 0x68, 0x6F, 0x6C, 0x64 });
        // The key and IV derivation matches Encrypt(string, string, string) step for step,
        // including the fresh PasswordDeriveBytes instance and the salt. Only data encrypted with
        // the same password through that derivation can be recovered here.
        var alg = System.Security.Cryptography.Rijndael.Create();

        // The key comes first (32 bytes) and the IV second (16 bytes), the same order used when
        // encrypting.
        alg.Key = pdb.GetBytes(32);
        alg.IV = pdb.GetBytes(16);

        // Now create a crypto stream through which we are going to be pumping data.
        // Our fileOut is going to be receiving the Decrypted bytes. 

        var cs = new System.Security.Cryptography.CryptoStream(fsOut, alg.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);

        // Now will will initialize a buffer and will be processing the input file 
        // in chunks. 
        // This is done to avoid reading the whole file (which can be huge) into memory. 
        var bufferLen = 4096;
        // As in Encrypt, the chunk size does not change the result, because the CryptoStream
        // carries partial blocks from one write to the next.
        var buffer = new byte[bufferLen];
        int bytesRead;

        // Plaintext reaches fileOut while the loop runs, before the padding has been checked. A
        // truncated or mismatched input can therefore write most of the output and then throw at
        // cs.Close.
        do
        {
            // read a chunk of data from the input file 
            bytesRead = fsIn.Read(buffer, 0, bufferLen);

            // Decrypt it 
            cs.Write(buffer, 0, bytesRead);

        } while (!(bytesRead == 0));
        
        // close everything 

        // this will also close the unrelying fsOut stream 
        cs.Close();
        // fsIn is closed only after cs.Close has flushed and closed fsOut.
        fsIn.Close();

    }
}
