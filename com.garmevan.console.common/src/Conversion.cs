using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Provides helper methods for converting between .NET Common Language Runtime (CLR) types.
    /// </summary>
    public static class Conversion
    {
        /// <summary>
        /// ToDateTime tries these in order: the compact digit form also written by ToFileName, the
        /// round-trip "o" form, then the RFC1123 "r" form.
        /// </summary>
        private static readonly string[] validDateFormats = { "yyyyMMddHHmmss", "o", "r" };

        /// <summary>
        /// Adds the specified <see cref="int"/> value to another.
        /// </summary>
        /// <param name="a">A 32-bit signed integer.</param>
        /// <param name="b">Another 32-bit signed integer.</param>
        /// <returns>The result of add two <see cref="int"/> values.</returns>
        public static int Add(int a, int b)
        {
            return a + b;
        }

        /// <summary>
        /// Gets a hexadecimal value representation of the number.
        /// </summary>
        /// <param name="i">The integer value.</param>
        /// <returns>A hexadecimal binary rep of the <see cref="int"/>.</returns>
        public static char GetHexValue(int i)
        {
            // Meant for values 0 to 15: 11 gives 'b'. Larger values run past 'f' into other
            // characters.
            if (i < 10)
                return (char)(i + '0');
            else
                return (char)(i - 10 + 'a');
        }

        /// <summary>
        /// Converts a byte array to a char array. This code can be used to create a char[]
        /// that happens to be byte data, and then convert to a string using the string() constructor.
        /// </summary>
        /// <param name="bytes">The source byte array.</param>
        /// <param name="bytesOffset">The offset to start in the byte array.</param>
        /// <param name="count">The number of bytes to copy.</param>
        /// <param name="chars">The target byte array.</param>
        /// <param name="charsOffset">The offset to start in the target char array.</param>
        public static void BytesToHexChars([NotNull] byte[] bytes, int bytesOffset, int count, [NotNull] char[] chars, int charsOffset)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");

            // Each byte becomes two chars, so the target must hold count * 2 chars from
            // charsOffset; the long multiply keeps a large count from overflowing int.
            if (bytesOffset + count > bytes.Length)
                throw new ArgumentOutOfRangeException("bytesOffset");

            if (chars == null)
                throw new ArgumentNullException("chars");

            if (charsOffset + count * 2L > chars.Length)
                throw new ArgumentOutOfRangeException("charsOffset");

            int iByte = bytesOffset;
            int iChar = charsOffset;

            for (int i = 0; i < count; i++)
            {
                byte current = bytes[iByte++];
                // The high nibble comes first: 0x3C gives '3' and then 'c'.
                chars[iChar++] = GetHexValue(current / 16);
                chars[iChar++] = GetHexValue(current % 16);
            }
        }
        
        /// <summary>
        /// Converts the hex digit, ie. 0-9 into a byte value.
        /// </summary>
        /// <param name="digit">The 0-9 char value to convert into a byte value.</param>
        /// <returns>A <see cref="System.Byte"/> representing the hex value as a byte.</returns>
        private static byte HexDigit(char digit)
        {
            // Accepts both upper and lower case. Any char that is not a hex digit maps to 0, so
            // "zz" decodes to 0 without an error.
            if (('0' <= digit) && (digit <= '9'))
                return (byte)(((byte)digit) - '0');
            if (('A' <= digit) && (digit <= 'F'))
                return (byte)(((byte)digit) - 'A' + 10);
            if (('a' <= digit) && (digit <= 'f'))
                return (byte)(((byte)digit) - 'a' + 10);
            return 0;
        }

        /// <summary>
        /// Converts two hex chars at the specified offset, in the current char array, to a byte.
        /// </summary>
        /// <param name="chars">The chars of the text.</param>
        /// <param name="offset">The char offset.</param>
        /// <returns>A <see cref="System.Byte"/> representing the hex value as a byte.</returns>
        public static byte HexToByte([NotNull] this char[] chars, int offset)
        {
            // Reads chars[offset] and chars[offset + 1]: "7f" gives 7 * 16 + 15 = 127.
            return (byte)((HexDigit(chars[offset]) << 4) + HexDigit(chars[offset + 1]));
        }

        /// <summary>
        /// Converts the hex string (2 characters = 1 byte worth of hex) into a byte array.
        /// </summary>
        /// <param name="hex">The hex string.</param>
        /// <returns>A constructed <see cref="T:byte[]"/> of the byte values.</returns>
        /// <remarks>A trailing odd character (a partial byte) is ignored.</remarks>
        [CanBeNull]
        public static byte[] HexToBytes([CanBeNull] this string hex)
        {
            if (hex == null)
                return null;

            if (hex == string.Empty)
                return new byte[0];

            var chars = hex.ToCharArray();
            // Integer division drops an odd trailing char: "abc" gives the single byte 0xab.
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i <= hex.Length - 2; i += 2)
            {
                bytes[i / 2] = HexToByte(chars, i);
            }

            return bytes;
        }

        /// <summary>
        /// Converts the specified byte array to hex format.
        /// </summary>
        /// <param name="bytes">The byte array to convert.</param>
        /// <returns>A hex string repesentation of the byte array, or <c>NULL</c> (Nothing, null, nil) if the input is null.</returns>
        [CanBeNull]
        public static string ToHex([CanBeNull] this byte[] bytes)
        {
            return bytes == null ? null : ToHex(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Converts the specified byte array, from the offset and for the given number of bytes, 
        /// to hex format.
        /// </summary>
        /// <param name="bytes">The byte array to convert.</param>
        /// <param name="offset">The starting offset within the buffer.</param>
        /// <param name="count">The number of bytes to convert.</param>
        /// <returns>A <see cref="T:string"/> representation of the byte array, or <c>NULL</c> (Nothing, null, nil) if the input is null.</returns>
        [CanBeNull]
        public static string ToHex([CanBeNull] this byte[] bytes, int offset, int count)
        {
            if (bytes == null)
                return null;

            // An empty array returns "" before offset and count are looked at.
            if (bytes.Length == 0)
                return String.Empty;

            // Two chars for every byte.
            var cHex = new char[count * 2];
            BytesToHexChars(bytes, offset, count, cHex, 0);
            return new string(cHex);
        }

        /// <summary>
        /// Converts the specified byte array into base64 format.
        /// </summary>
        /// <param name="bytes">The byte array to convert.</param>
        /// <returns>A <see cref="T:string"/> representation of the byte array, or <c>NULL</c> (Nothing, null, nil) if the input is null.</returns>
        [CanBeNull]
        public static string ToBase64([CanBeNull] this byte[] bytes)
        {
            return ToBase64(bytes, Base64FormattingOptions.None);
        }

        /// <summary>
        /// Converts the specified byte array into base64 format.
        /// </summary>
        /// <param name="bytes">The byte array to convert.</param>
        /// <param name="formatOptions">A bit flag that indicates whether to insert line breaks in the return value. 
        /// Pass Base64FormattingOptions.InsertLineBreaks to insert a line break every 76 characters, 
        /// or Base64FormattingOptions.None to not insert line breaks.</param>
        /// <returns>A <see cref="T:string"/> representation of the byte array, or <c>NULL</c> (Nothing, null, nil) if the input is null.</returns>
        [CanBeNull]
        public static string ToBase64([CanBeNull] this byte[] bytes, Base64FormattingOptions formatOptions)
        {
            if (bytes == null)
                return null;

            // An empty array gives "" instead of going through Convert.
            if (bytes.Length == 0)
                return String.Empty;

            return Convert.ToBase64String(bytes, formatOptions);
        }

        /// <summary>
        /// Converts the specified base64 string into an array of bytes.
        /// </summary>
        /// <param name="value">The base64 encoded string.</param>
        /// <returns>The decoded array of bytes.</returns>
        [NotNull]
        public static byte[] FromBase64([NotNull] this string value)
        {
            // Null and "" both give an empty array; text that is not valid base64 makes Convert
            // throw FormatException.
            return String.IsNullOrEmpty(value) ? (new byte[0]) : Convert.FromBase64String(value);
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using a FALSE as the default, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <returns>A <see cref="bool"/> representing the value.</returns>
        public static bool ToBool([CanBeNull] this string value)
        {
            return ToBool(value, false);
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using the default provided, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <param name="defaultValue">The default value to use as the return value if the value is null or empty.</param>
        /// <returns>A <see cref="bool"/> representing the value.</returns>
        /// <remarks>
        /// The string values supported are:
        /// TRUE = string values "true" and "1" and "yes" (case-insensitive)
        /// FALSE = anything else that is not null or empty.</remarks>
        public static bool ToBool([CanBeNull] this string value, bool defaultValue)
        {
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            // Trimmed and lowered, so " Yes " counts as true. Every other non-empty text is false,
            // including "0", "no" and whitespace only.
            value = value.Trim().ToLowerInvariant();
            if (value.Equals("true") || value.Equals("1") || value.Equals("yes"))
                return true;
            return false;
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using 0 as the default, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <returns>A <see cref="int"/> representing the value.</returns>
        public static int ToInt([CanBeNull] this string value)
        {
            return ToInt(value, 0);
        }

        /// <summary>
        /// Gets the number at the end of the <see cref="T:String"/> value.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <param name="defaultValue">The default value to use as the return value if the conversion fails.</param>
        /// <returns>A <see cref="int"/> representing the value.</returns>
        public static int GetNumberAtEnd([CanBeNull] this string value, int defaultValue)
        {
            // Starts at the first digit anywhere in the text, not at the last run of digits: "v2
            // build 7" leaves "2 build 7", which does not parse.
            int indexOfNumber = value.IndexOfAny(new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
            if (indexOfNumber == -1)
                return defaultValue;
            var stringPart = value.Substring(indexOfNumber).Trim();
            // Text that holds a digit but does not parse returns the given default.
            int result;
            if (!int.TryParse(stringPart, out result))
                result = defaultValue;
            return result;
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using the default provided, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <param name="defaultValue">The default value to use as the return value if the conversion fails.</param>
        /// <returns>A <see cref="int"/> representing the value.</returns>
        public static int ToInt([CanBeNull] this string value, int defaultValue)
        {
            int result;
            // TryParse returns false for null, empty, non-numeric or out-of-range text such as
            // "3000000000", and then the default is used.
            if (!int.TryParse(value, out result))
                result = defaultValue;
            return result;
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using 0 as the default, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <returns>A <see cref="long"/> representing the value.</returns>
        public static long ToLong([CanBeNull] this string value)
        {
            return ToLong(value, 0);
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using the default provided, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <param name="defaultValue">The default value to use as the return value if the conversion fails.</param>
        /// <returns>A <see cref="long"/> representing the value.</returns>
        public static long ToLong([CanBeNull] this string value, long defaultValue)
        {
            long result;
            // Same rules as ToInt but with the 64-bit range.
            if (!long.TryParse(value, out result))
                result = defaultValue;
            return result;
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using <see cref="DateTime.MinValue"/> as the default, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <returns>A <see cref="DateTime"/> representing the value.</returns>
        /// <remarks>
        /// The system converts the value by applying patterns in this order:
        /// <list type="number">
        /// <item>yyyyMMddHHmmss</item>
        /// <item>o</item>
        /// <item>r</item>
        /// <item>default string conversion according to language settings and culture.</item>
        /// </list>
        /// </remarks>
        public static DateTime ToDateTime([CanBeNull] this string value)
        {
            return ToDateTime(value, DateTime.MinValue);
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using the specifed default value on failure, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <param name="defaultValue">The default value to use as the return value if the conversion fails.</param>
        /// <returns>A <see cref="DateTime"/> representing the value.</returns>
        /// <remarks>
        /// The system converts the value by applying patterns in this order:
        /// <list type="number">
        /// <item>yyyyMMddHHmmss</item>
        /// <item>o</item>
        /// <item>r</item>
        /// <item>default string conversion according to language settings and culture.</item>
        /// </list>
        /// </remarks>
        public static DateTime ToDateTime([CanBeNull] this string value, DateTime defaultValue)
        {
            // A value without an offset is taken as UTC, and the result is always converted to
            // UTC. The null provider means the current culture, which also drives the final loose
            // TryParse.
            if (!(DateTime.TryParseExact(value, validDateFormats, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result) ||
                DateTime.TryParse(value, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result)))
            {
                result = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using <see cref="DateTime.MinValue"/> as the default, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <param name="format">The format of the value.</param>
        /// <returns>A <see cref="DateTime"/> representing the value.</returns>
        public static DateTime ToDateTime([CanBeNull] this string value, [NotNull] string format)
        {
            return ToDateTime(value, format, DateTime.MinValue);
        }

        /// <summary>
        /// Converts a <see cref="String"/> value in a string, using the specifed default value on failure, eg. no exceptions allowed.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <param name="format">The format of the value.</param>
        /// <param name="defaultValue">The default value to use as the return value if the conversion fails.</param>
        /// <returns>A <see cref="DateTime"/> representing the value.</returns>
        public static DateTime ToDateTime([CanBeNull] this string value, [NotNull] string format, DateTime defaultValue)
        {
            // Only the one exact format is tried; there is no fallback to loose parsing.
            if (!DateTime.TryParseExact(value, format, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result))
            {
                result = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Converts the <see cref="DateTime" /> value into a local file name,
        /// eg. YYYYMMddHHmmss format.
        /// </summary>
        /// <param name="date"></param>
        /// <returns>A <see cref="String" /> value representing the given date time.</returns>
        [NotNull]
        public static string ToFileName(this DateTime date)
        {
            // Uses the date's own fields with no time zone change, in the first pattern of
            // validDateFormats, so ToDateTime can read the name back.
            return date.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Converts the string into UTF-8 bytes.
        /// </summary>
        /// <param name="input">The string input.</param>
        /// <returns>A <see cref="T:byte[]"/> that represents the string.</returns>
        [NotNull]
        public static byte[] ToUtf8([NotNull] this string input)
        {
            return Encoding.UTF8.GetBytes(input);
        }

        /// <summary>
        /// Converts the buffer into a UTF-8 encoded string value.
        /// </summary>
        /// <param name="bytes">The input byte array.</param>
        /// <returns>A <see cref="T:string"/> that represents the input bytes.</returns>
        [NotNull]
        public static string FromUtf8([NotNull] this byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Converts the buffer into a UTF-8 encoded string value.
        /// </summary>
        /// <param name="bytes">The input byte array.</param>
        /// <param name="stripUnicodeFormat">if set to <c>true</c> [strip unicode format].</param>
        /// <returns>
        /// A <see cref="T:string"/> that represents the input bytes.
        /// </returns>
        [NotNull]
        public static string FromUtf8([NotNull] this byte[] bytes, bool stripUnicodeFormat)
        {
            // Decoding without stripping keeps any leading byte order mark as U+FEFF.
            string decoded = Encoding.UTF8.GetString(bytes);

            if (!stripUnicodeFormat) return decoded;
            // Strips leading chars of the Unicode Format category, such as U+FEFF and zero-width
            // marks.
            while (decoded.Length > 0 &&
                    char.GetUnicodeCategory(decoded[0]) == UnicodeCategory.Format)
            {
                // TrimStart removes every leading copy of that one char at once; the loop then
                // checks the next char, which may be a different format char.
                decoded = decoded.TrimStart(decoded[0]);
            }
            return decoded;
        }

        /// <summary>
        /// Converts the input string a byte array, by simply casting each character in the string to a byte value.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <returns>A <see cref="T:byte[]"/> that represents the input string as an array of bytes.</returns>
        [NotNull]
        public static byte[] ToLegacyBytes([NotNull] this string input)
        {
            byte[] result = new byte[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                // The cast keeps only the low 8 bits, so chars above U+00FF lose information:
                // U+0141 becomes 0x41.
                result[i] = (byte)input[i];
            }
            return result;
        }

        /// <summary>
        /// Parses a string into a value of the specified type.  Value must match one of the enum value names, case sensitive.
        /// </summary>
        /// <typeparam name="T">The enum type to conver the value to.</typeparam>
        /// <param name="value">The value to convert.</param>
        /// <returns>The enum type instance that matches the string.</returns>
        /// <exception cref="ArgumentNullException"><c>value</c> is <c>null</c> (Nothing, null, nil).</exception>
        /// <exception cref="ArgumentException"><c>value</c> is an empty string.</exception>
        /// <exception cref="InvalidOperationException">T is is not an Enum type.</exception>
        /// <remarks>See ToEnum[T](string, bool) for a detailed description.</remarks>
        public static T ToEnum<T>([NotNull] this string value) where T : struct, IComparable, IConvertible, IFormattable
        {
            return ToEnum<T>(value, false);
        }

        /// <summary>
        /// Parses a string into a value of the specified type.  Value must match one of the enum value names.
        /// </summary>
        /// <typeparam name="T">The enum type to conver the value to.</typeparam>
        /// <param name="value">The value to convert.</param>
        /// <param name="ignoreCase">Indicate whether to use case sensitive or case insensitive conversion.</param>
        /// <returns>The enum type instance that matches the string.</returns>
        /// <exception cref="ArgumentNullException"><c>value</c> is <c>null</c> (Nothing, null, nil).</exception>
        /// <exception cref="ArgumentException"><c>value</c> is an empty string.</exception>
        /// <exception cref="InvalidOperationException">T is is not an Enum type.</exception>
        public static T ToEnum<T>([NotNull] this string value, bool ignoreCase) where T : struct, IComparable, IConvertible, IFormattable
        {
            if (value == null)
                throw new ArgumentNullException("value");

            // Trimmed before the length check, so whitespace only is rejected as empty.
            value = value.Trim();

            if (value.Length == 0)
                throw new ArgumentException("Cannot parse an empty string", "value");

            Type type = typeof(T);

            if (!type.IsEnum)
                throw new InvalidOperationException(type.Name + " is not an Enum");

            // Enum.Parse also accepts numeric text and comma-separated names, and throws
            // ArgumentException for a name that is not defined.
            return (T)Enum.Parse(type, value, ignoreCase);
        }

        /// <summary>
        /// Converts an intger into a string in an invariant (Culture free) way.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result.</returns>
        public static string ToInvariantString(this int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a nullable for an intger into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this int? value)
        {
            return ToInvariantString(value, null);
        }

        /// <summary>
        /// Converts a nullable for an intger into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="nullResult">The default value to return if the value isn't set.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this int? value, string nullResult)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : nullResult;
        }

        /// <summary>
        /// Converts an unsigned intger into a string in an invariant (Culture free) way.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result.</returns>
        public static string ToInvariantString(this uint value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a nullable for an unsigned intger into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this uint? value)
        {
            return ToInvariantString(value, null);
        }

        /// <summary>
        /// Converts a nullable for an unsigned intger into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="nullResult">The default value to return if the value isn't set.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this uint? value, string nullResult)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : nullResult;
        }

        /// <summary>
        /// Converts a long into a string in an invariant (Culture free) way.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result.</returns>
        public static string ToInvariantString(this long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToInvariantString(this ushort value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a nullable for a long into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this long? value)
        {
            return ToInvariantString(value, null);
        }

        /// <summary>
        /// Converts a nullable for a long into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="nullResult">The default value to return if the value isn't set.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this long? value, string nullResult)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : nullResult;
        }

        /// <summary>
        /// Converts a float into a string in an invariant (Culture free) way.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result.</returns>
        public static string ToInvariantString(this float value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a nullable for a float into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this float? value)
        {
            return ToInvariantString(value, null);
        }

        /// <summary>
        /// Converts a nullable for a float into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="nullResult">The default value to return if the value isn't set.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this float? value, string nullResult)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : nullResult;
        }

        /// <summary>
        /// Converts a decimal into a string in an invariant (Culture free) way.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result.</returns>
        public static string ToInvariantString(this decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a nullable for a decimal into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this decimal? value)
        {
            return ToInvariantString(value, null);
        }

        /// <summary>
        /// Converts a nullable for a decimal into a string in an invariant (Culture free), ie.
        /// <c>value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;</c>
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="nullResult">The default value to return if the value isn't set.</param>
        /// <returns>A <see cref="String"/> that contains the string result, or <c>NULL</c> if there's no value.</returns>
        public static string ToInvariantString(this decimal? value, string nullResult)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : nullResult;
        }

        /// <summary>
        /// Converts the specified string value into an instance of the type identified by the generic class type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input">The string value to convert.</param>
        /// <returns>The conversion value.</returns>
        /// <exception cref="InvalidCastException">The value parameter cannot be converted to T, or value is null.</exception>
        public static T ConvertToInstance<T>([CanBeNull] this string input)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            // Invariant culture, so "1.5" converts the same way whatever the machine's language
            // settings.
            return (T)converter.ConvertFromInvariantString(input);
        }

        /// <summary>
        /// Converts the value into a string value.
        /// </summary>
        /// <typeparam name="T">The instance type.</typeparam>
        /// <param name="input">The value to convert.</param>
        [CanBeNull]
        public static string ConvertToString<T>(this T input)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            // Invariant culture, so the text can be read back by ConvertToInstance on any machine.
            return converter.ConvertToInvariantString(input);
        }

        /// <summary>
        /// Converts the specified enumerable object to a CSV string,
        /// by concatenating all string objects together, using a comma separator.
        /// </summary>
        /// <param name="enumerable">The source list of objects (cannot be NULL).</param>
        /// <returns>A string that represents the values in the enumerable.</returns>
        [NotNull]
        public static string ToCSV([NotNull] this IEnumerable enumerable)
        {
            return CSV.CSVfromList(enumerable);
        }

        /// <summary>
        /// Converts the specified enumerable object to a CSV string,
        /// by concatenating all string objects together, using a comma separator.
        /// </summary>
        /// <typeparam name="T">The instance type for the enumerable.</typeparam>
        /// <param name="enumerable">The source list of objects (cannot be NULL).</param>
        /// <returns>A string that represents the values in the enumerable.</returns>
        [NotNull]
        public static string ToCSV<T>([NotNull] this IEnumerable<T> enumerable)
        {
            return CSV.CSVfromList(enumerable);
        }

        /// <summary>
        /// Turns a string into a memory stream.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <returns>A <see cref="MemoryStream"/> that maps to the specified input string as a byte array.</returns>
        /// <remarks>This uses the <see cref="Encoding.UTF8"/> character encoding.</remarks>
        [NotNull]
        public static MemoryStream ToStream([NotNull] this string input)
        {
            return ToStream(input, Encoding.UTF8);
        }

        /// <summary>
        /// Turns a string into a memory stream.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <param name="encoding">The encoding used to convert from string to byte array.</param>
        /// <returns>A <see cref="MemoryStream"/> that maps to the specified input string as a byte array.</returns>
        [NotNull]
        public static MemoryStream ToStream([NotNull] this string input, [NotNull] System.Text.Encoding encoding)
        {
            // The caller's argument is validated before the encoding is used.
            if (input == null) throw new ArgumentNullException("this string input");
            var buffer = encoding.GetBytes(input);
            // Not writable, so the stream is read-only; publiclyVisible lets GetBuffer return the
            // array.
            return new MemoryStream(buffer, 0, buffer.Length, false, true);
        }

        /// <summary>
        /// Localizes the string value, replacing forward slashes with backslashes.
        /// </summary>
        /// <param name="input">The string fragment.</param>
        /// <returns>The revised text.</returns>
        [NotNull]
        public static string LocalizeSeparators([NotNull] this string input)
        {
            // Returns the same instance when there is no '/' to replace.
            return input.IndexOf('/') < 0 ? input : input.Replace('/', '\\');
        }

        /// <summary>
        /// Converts the list of lines into a set of INI file lines, where the section name
        /// is embedded within the key name, which is always of the format "SectionName.KeyName".
        /// Note that it only keeps the section in memory as you iterate through the lines.
        /// </summary>
        /// <param name="lines">The lines of the ini file.</param>
        /// <returns>The list of ini file lines.</returns>
        [NotNull]
        public static IEnumerable<string> GetIniLines([NotNull] this IEnumerable<string> lines)
        {
            // Lines before the first [section] header have no section.
            string section = string.Empty;
            foreach (string line in lines)
            {
                // Blank lines are dropped and never reach the caller.
                if (string.IsNullOrEmpty(line))
                    continue;

                // A header line itself also reaches the yield below, as "Sec.[Sec]".
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }

                if (String.IsNullOrEmpty(section))
                {
                    yield return line;
                    continue;
                }
                // Example: after "[Db]", the line "Host=x" comes out as "Db.Host=x".
                yield return section + "." + line;
            }
        }

        /// <summary>
        /// Converts a big string of text into the form of individual lines,
        /// correcting issues with line endings along the way (fedora/redhat etc)
        /// </summary>
        /// <param name="input">The input string value to convert.</param>
        /// <returns>The list of lines from the string value.</returns>
        [NotNull]
        public static List<string> GetLines([NotNull] this string input)
        {
            return SplitLines(input);
        }

        /// <summary>
        /// Splits a string, breaking on any kind of line endings just fine, CRLF, LFCR, LF, CR, all ok.
        /// The text after the last line ending is always added, even when it is empty.
        /// </summary>
        /// <param name="text">The text to split into lines.</param>
        /// <returns>A <see cref="List{String}"/> that contains the lines of the original text.</returns>
        [NotNull]
        public static System.Collections.Generic.List<string> SplitLines([NotNull] string text)
        {
            System.Collections.Generic.List<string> lines = new List<string>();

            // Empty text gives an empty list. Text ending in a line break gives a trailing ""
            // entry: "a\n" gives "a" and "".
            if (text.Length == 0)
                return lines;

            int lineStart = 0;
            int position = 0;
            int max = text.Length;
            while (position < max)
            {
                if (text[position] == '\n' || text[position] == '\r')
                {
                    lines.Add(text.Substring(lineStart, position - lineStart));
                    position++;
                    // A CR LF or LF CR pair counts as one break, but two equal chars count as two:
                    // "a\n\nb" gives "a", "" and "b".
                    if ((position < max) && (text[position] == '\n' || text[position] == '\r') && (text[position] != text[position - 1]))
                        position++;
                    lineStart = position;
                }
                else
                {
                    position++;
                }
            }

            // The text after the last break is always added, even when it is empty.
            lines.Add(text.Substring(lineStart, position - lineStart));
            return lines;
        }

        /// <summary>
        /// Given a source string separates the fields using the specified delimiter characters but ignoring any field
        /// starting with the specified quote characters.
        /// </summary>
        /// <param name="source">The source string to process.</param>
        /// <param name="quotes">An array of quote characters - a quote will be character that starts a quoted field.</param>
        /// <param name="delimiters">An array of delimiter characters - a field will end with one of these characters.</param>
        /// <param name="options">Additional options affecting the processing of the split operation.</param>
        /// <returns>A <see cref="System.Collections.Generic.List{String}"/> containing the parsed fields.</returns>
        /// <remarks>Quotes are not affected by the <c>TrimUnquote</c> option, only fields in between quotes.</remarks>
        [NotNull]
        public static System.Collections.Generic.List<string> SmartSplit([NotNull] string source, [CanBeNull] char[] quotes, [CanBeNull] char[] delimiters, SmartSplitOptions options)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // With no quote chars, no text is treated as quoted.
            if (quotes == null)
            {
                quotes = new char[0];
            }

            var output = new System.Collections.Generic.List<string>();

            if (delimiters == null || (delimiters.Length == 0))
            {
                // we have no delimiters so everything is one token
                output.Add(source);
            }
            else
            {
                int start = 0;
                int pos = 0;
                bool inQuotes = false;
                char quote = '\0';

                while (pos < source.Length)
                {
                    char cur = source[pos];

                    if (inQuotes)
                    {
                        // There is no escape: only the same char that opened the quote closes it,
                        // and other quote chars inside are plain text.
                        if (cur == quote)
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        bool isDelimiter = false;

                        for (int i = 0; i < quotes.Length; i++)
                        {
                            if (quotes[i] == cur)
                            {
                                // entering quoted text
                                inQuotes = true;
                                quote = cur;
                                break;
                            }
                        }

                        if (!inQuotes)
                        {
                            for (int i = 0; i < delimiters.Length; i++)
                            {
                                if (delimiters[i] == cur)
                                {
                                    isDelimiter = true;
                                    break;
                                }
                            }
                        }

                        if (isDelimiter)
                        {
                            // got a token
                            output.Add(source.Substring(start, pos - start));
                            // The delimiter itself is dropped; two delimiters in a row give an
                            // empty field.
                            start = pos + 1;
                        }
                    }

                    pos++;
                }

                // A trailing delimiter adds no empty last field: "a,b," gives "a" and "b".
                if (start < source.Length)
                {
                    output.Add(source.Substring(start));
                }
            }

            // apply options
            if ((options & SmartSplitOptions.Default) != 0)
            {
                for (int i = 0; i < output.Count; i++)
                {
                    string cur = output[i];

                    // TRIMOPTIONS
                    if ((options & SmartSplitOptions.Trim) == SmartSplitOptions.Trim)
                    {
                        // Trim wins over TrimStart and TrimEnd when more than one of them is set.
                        cur = cur.Trim();
                    }
                    else if ((options & SmartSplitOptions.TrimStart) == SmartSplitOptions.TrimStart)
                    {
                        cur = cur.TrimStart(System.Array.Empty<char>());
                    }
                    else if ((options & SmartSplitOptions.TrimEnd) == SmartSplitOptions.TrimEnd)
                    {
                        cur = cur.TrimEnd(System.Array.Empty<char>());
                    }

                    // Runs after trimming, so spaces outside the quotes are gone first when a trim
                    // flag is set. A field is unquoted only when its first and last chars are the
                    // same listed quote char.
                    if ((options & SmartSplitOptions.Unquote) != 0 && cur.Length >= 2 && cur[0] == cur[cur.Length - 1])
                    {
                        char endchar = cur[0];

                        for (int j = 0; j < quotes.Length; j++)
                        {
                            if (quotes[j] == endchar)
                            {
                                cur = cur.Substring(1, cur.Length - 2);
                                break;
                            }
                        }
                    }

                    output[i] = cur;
                }
            }

            return output;
        }

        /// <summary>
        /// Splits a string into fields using the specified separator, ignoring separators
        /// inside double-quoted text.
        /// </summary>
        /// <param name="input">The input string value to convert.</param>
        /// <param name="separator">The character that separates the fields.</param>
        /// <returns>The list of fields from the string value.</returns>
        [NotNull]
        public static System.Collections.Generic.List<string> GetLines([NotNull] this string input, char separator)
        {
            // Double quote is the only quote char, so with ',' as separator "a=\"x,y\",b=2" gives
            // two fields.
            return SmartSplit(input, new[] { '"' }, new [] { separator }, SmartSplitOptions.Default);
        }

        /// <summary>
        /// Converts an IDictionary object to a list of lines, consisting of ini-entries, ie. name=value pairs for each value in the dictionary.
        /// </summary>
        /// <param name="dictionary">The dictionary to convert.</param>
        /// <returns>The list of lines as defined by the described conversion.</returns>
        [NotNull]
        public static List<string> ToNameValueLines([NotNull] this IDictionary dictionary)
        {
            var lines = new List<string>(dictionary.Count);
            foreach (object key in dictionary.Keys)
            {
                object value = dictionary[key];
                // A null value is written as the key alone, with no '='.
                if (value == null)
                    lines.Add(key.ToString());
                else
                    lines.Add(key + "=" + value);
            }
            return lines;
        }

        /// <summary>
        /// Converts the list of lines into a single string, with each line terminated by a line break.
        /// </summary>
        /// <typeparam name="T">The instance type.</typeparam>
        /// <param name="lines">The list of lines to convert.</param>
        /// <returns>The lines joined into one string.</returns>
        [NotNull]
        public static string ToSingleLine<T>([NotNull] this IEnumerable<T> lines)
        {
            return new StringBuilder().AppendLines(lines).ToString();
        }

        /// <summary>
        /// Converts the list of lines into a single string, with each line terminated by a line break.
        /// </summary>
        /// <param name="lines">The list of lines to convert.</param>
        /// <returns>The lines joined into one string.</returns>
        [NotNull]
        public static string ToSingleLine([NotNull] this IEnumerable lines)
        {
            return new StringBuilder().AppendLines(lines).ToString();
        }

        /// <summary>
        /// Converts a dictionary into a single string
        /// </summary>
        /// <param name="dictionary">The dictionary to convert.</param>
        /// <returns>The name=value pairs, each terminated by a line break.</returns>
        [NotNull]
        public static string ToSingleLine([NotNull] this IDictionary dictionary)
        {
            if (dictionary == null) throw new ArgumentNullException("this IDictionary dictionary");
            return ToNameValueLines(dictionary).ToSingleLine();
        }

        /// <summary>
        /// Appends the specified objects to the builder, and returns the builder, used to build
        /// methods that return the builder.
        /// </summary>
        /// <typeparam name="T">The instance type.</typeparam>
        /// <param name="builder">The builder.</param>
        /// <param name="lines">The lines to append.</param>
        /// <returns>The <see cref="StringBuilder"/> that was passed in.</returns>
        [NotNull]
        public static StringBuilder AppendLines<T>([NotNull] this StringBuilder builder, [NotNull] IEnumerable<T> lines)
        {
            foreach (T line in lines)
            {
                // Each element's ToString is used, so a null element throws
                // NullReferenceException.
                builder.AppendLine(line.ToString());
            }
            return builder;
        }

        /// <summary>
        /// Appends the specified objects to the builder, and returns the builder, used to build
        /// methods that return the builder.
        /// </summary>
        /// <param name="builder">The builder.</param>
        /// <param name="lines">The lines to append.</param>
        /// <returns>The <see cref="StringBuilder"/> that was passed in.</returns>
        [NotNull]
        public static StringBuilder AppendLines([NotNull] this StringBuilder builder, [NotNull] IEnumerable lines)
        {
            foreach (var line in lines)
            {
                builder.AppendLine(line.ToString());
            }
            return builder;
        }

        /// <summary>
        /// Appends the specified enumerable objects to the builder, as a CSV set of objects, and returns the builder, used to build
        /// methods that return the builder.
        /// </summary>
        /// <typeparam name="T">The instance type.</typeparam>
        /// <param name="builder">The builder.</param>
        /// <param name="enumerable">The enumerable items to append to the <see cref="StringBuilder"/> as a CSV set of objects.</param>
        /// <returns>The <see cref="StringBuilder"/> that was passed in.</returns>
        [NotNull]
        public static StringBuilder AppendCSV<T>([NotNull] this StringBuilder builder, [NotNull] IEnumerable<T> enumerable)
        {
            return CSV.AppendCSVFromList(enumerable, builder);
        }

        /// <summary>
        /// Converts the list of lines, containing name=value pairs into a NameValueList object.
        /// </summary>
        /// <param name="input">The input enumerable.</param>
        /// <returns>The new <see cref="Dictionary{String, String}"/> built from the list of lines.</returns>
        /// <exception cref="ArgumentNullException"><c>input</c> is <c>null</c> (Nothing, null, nil).</exception>
        /// <exception cref="ArgumentException"><c>input</c> has duplicates.</exception>
        [NotNull]
        public static Dictionary<string, string> ToNameValueList([NotNull] this IEnumerable<string> input)
        {
            return ToNameValueList(input, null);
        }

        /// <summary>
        /// Converts the list of lines, containing name=value pairs into a NameValueList object.
        /// </summary>
        /// <param name="list">The target recipient of the list of lines.</param>
        /// <param name="input">The input string.</param>
        /// <returns>The new <see cref="IDictionary"/> built from the list of lines.</returns>
        [NotNull]
        public static IDictionary AddNameValueList([NotNull] this IDictionary list, [NotNull] string input)
        {
            return AddNameValueList(list, GetLines(input), false);
        }

        /// <summary>
        /// Converts the list of lines using the specified separator, containing name=value pairs into a NameValueList object.
        /// </summary>
        /// <param name="list">The target recipient of the list of lines.</param>
        /// <param name="input">The input string.</param>
        /// <param name="separator">The separator character that separates the name=value pairs.</param>
        /// <returns>The new <see cref="IDictionary"/> built from the list of lines.</returns>
        [NotNull]
        public static IDictionary AddNameValueList([NotNull] this IDictionary list, [NotNull] string input, char separator)
        {
            return AddNameValueList(list, GetLines(input, separator), false);
        }

        /// <summary>
        /// Converts the list of lines using the specified separator, containing name=value pairs into a NameValueList object.
        /// </summary>
        /// <param name="list">The target recipient of the list of lines.</param>
        /// <param name="input">The input string.</param>
        /// <param name="separator">The separator character that separates the name=value pairs.</param>
        /// <param name="convertKeyToLower">Flag, when true, converts the keys to all lower case.</param>
        /// <returns>The new <see cref="IDictionary"/> built from the list of lines.</returns>
        [NotNull]
        public static IDictionary AddNameValueList([NotNull] this IDictionary list, [NotNull] string input, char separator, bool convertKeyToLower)
        {
            return AddNameValueList(list, GetLines(input, separator), convertKeyToLower);
        }

        /// <summary>
        /// Converts the list of lines, containing name=value pairs into a NameValueList object.
        /// </summary>
        /// <param name="list">The target recipient of the list of lines.</param>
        /// <param name="lines">The input lines.</param>
        /// <param name="convertKeyToLower">Flag, when true, converts the keys to all lower case.</param>
        /// <returns>The new <see cref="IDictionary"/> built from the list of lines.</returns>
        [NotNull]
        public static IDictionary AddNameValueList([NotNull] this IDictionary list, [NotNull] IEnumerable<string> lines, bool convertKeyToLower)
        {
            foreach (string nameValue in lines)
            {
                string name;
                string value;
                // Lines without '=' are skipped without error; names and values come back trimmed.
                if (nameValue.ExtractNameAndValue( out name, out value))
                {
                    if (convertKeyToLower)
                    {
                        name = name.ToLowerInvariant();
                    }
                    // IDictionary.Add throws ArgumentException on a repeated name, and the pairs
                    // added before it stay in the list.
                    list.Add(name, value);
                }
            }
            return list;
        }

        /// <summary>
        /// Converts the list of lines, containing name=value pairs into a NameValueList object.
        /// </summary>
        /// <param name="input">The input enumerable.</param>
        /// <param name="comparer">The equality comparer to use, or <c>NULL</c> to use the default comparer.</param>
        /// <returns>The new <see cref="Dictionary{String, String}"/> built from the list of lines.</returns>
        /// <exception cref="ArgumentNullException"><c>input</c> is <c>null</c> (Nothing, null, nil).</exception>
        /// <exception cref="ArgumentException"><c>input</c> has duplicates.</exception>
        [NotNull]
        public static Dictionary<string, string> ToNameValueList([NotNull] this IEnumerable<string> input, [CanBeNull] IEqualityComparer<string> comparer)
        {
            // A null comparer means the default comparer, so names are case-sensitive.
            Dictionary<string, string> result = new Dictionary<string, string>(comparer);
            AddNameValueList(result, input, false);
            return result;
        }

        /// <summary>
        /// Converts a string into a NameValueList object.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <returns>The new <see cref="Dictionary{String, String}"/> built from the list of lines.</returns>
        [NotNull]
        public static Dictionary<string, string> ToNameValueList([NotNull] this string input)
        {
            return ToNameValueList(input, null);
        }

        /// <summary>
        /// Converts a string into a NameValueList object.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <param name="comparer">The equality comparer to use, or <c>NULL</c> to use the default comparer.</param>
        /// <returns>The new <see cref="Dictionary{String, String}"/> built from the list of lines.</returns>
        [NotNull]
        public static Dictionary<string, string> ToNameValueList([NotNull] this string input, [CanBeNull] IEqualityComparer<string> comparer)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(comparer);
            AddNameValueList(result, input);
            return result;
        }

        /// <summary>
        /// Converts a string into a NameValueList object.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <param name="comparer">The equality comparer to use, or <c>NULL</c> to use the default comparer.</param>
        /// <param name="separator">The separator character that separates the name=value pairs.</param>
        /// <returns>The new <see cref="Dictionary{String, String}"/> built from the list of lines.</returns>
        /// <exception cref="ArgumentNullException"><c>input</c> is <c>null</c> (Nothing, null, nil).</exception>
        /// <exception cref="ArgumentException"><c>input</c> has duplicates.</exception>
        [NotNull]
        public static Dictionary<string, string> ToNameValueList([NotNull] this string input, [CanBeNull] IEqualityComparer<string> comparer, char separator)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(comparer);
            AddNameValueList(result, input, separator);
            return result;
        }

        /// <summary>
        /// Converts a string into a NameValueList object.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <param name="separator">The separator character that separates the name=value pairs.</param>
        /// <returns>The new <see cref="Dictionary{String, String}"/> built from the list of lines.</returns>
        /// <exception cref="ArgumentNullException"><c>input</c> is <c>null</c> (Nothing, null, nil).</exception>
        /// <exception cref="ArgumentException"><c>input</c> has duplicates.</exception>
        [NotNull]
        public static Dictionary<string, string> ToNameValueList([NotNull] this string input, char separator)
        {
            // Names are compared ignoring case here, so "Name" and "name" collide and throw.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddNameValueList(result, input, separator);
            return result;
        }

        /// <summary>
        /// Converts a string into a NameValueList object.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <param name="separator">The separator character that separates the name=value pairs.</param>
        /// <param name="convertKeyToLower">Flag, when true, converts the keys to all lower case.</param>
        /// <returns>The new <see cref="Dictionary{String, String}"/> built from the list of lines.</returns>
        /// <exception cref="ArgumentNullException"><c>input</c> is <c>null</c> (Nothing, null, nil).</exception>
        /// <exception cref="ArgumentException"><c>input</c> has duplicates.</exception>
        [NotNull]
        public static Dictionary<string, string> ToNameValueList([NotNull] this string input, char separator, bool convertKeyToLower)
        {
            // Default comparer, so names are case-sensitive unless convertKeyToLower lowers them
            // first.
            Dictionary<string, string> result = new Dictionary<string, string>();
            AddNameValueList(result, input, separator, convertKeyToLower);
            return result;
        }

        /// <summary>
        /// Converts a string into a NameValueList object that allows duplicate names.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <returns>The new <see cref="NameValueCollection"/> built from the list of lines.</returns>
        [NotNull]
        public static System.Collections.Specialized.NameValueCollection ToDuplicateNameValueList([NotNull] this string input)
        {
            // Repeated names are kept; NameValueCollection returns their values joined by commas
            // from Get.
            var result = new System.Collections.Specialized.NameValueCollection();
            foreach (string line in GetLines(input))
            {
                string name;
                string value;
                if (line.ExtractNameAndValue(out name, out value))
                    result.Add(name, value);
            }
            return result;
        }

        /// <summary>
        /// Converts a string into a NameValueList object that allows duplicate names.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <param name="separator">The separator character that separates the name=value pairs.</param>
        /// <returns>The new <see cref="NameValueCollection"/> built from the list of lines.</returns>
        [NotNull]
        public static System.Collections.Specialized.NameValueCollection ToDuplicateNameValueList([NotNull] this string input, char separator)
        {
            var result = new System.Collections.Specialized.NameValueCollection();
            foreach (string line in GetLines(input, separator))
            {
                string name;
                string value;
                if (line.ExtractNameAndValue(out name, out value))
                    result.Add(name, value);
            }
            return result;
        }

        /// <summary>
        /// Extracts the name and the value from the specified input string.
        /// </summary>
        /// <param name="nameValue">The input string, eg. "name=value".</param>
        /// <param name="name">The resulting string that represents the input name.</param>
        /// <param name="value">The resulting string that represents the input value.</param>
        /// <returns><c>TRUE</c> if the input name=value was wellformed, or <c>FALSE</c> otherwise.</returns>
        public static bool ExtractNameAndValue([NotNull] this string nameValue, [NotNull] out string name, [CanBeNull] out string value)
        {
            // Splits at the first '=', so "a=b=c" gives name "a" and value "b=c". Without '=' the
            // whole string becomes the name, untrimmed.
            int equalsPosition = nameValue.IndexOf('=');
            if (equalsPosition < 0)
            {
                name = nameValue;
                value = null;
                return false;
            }
            name = nameValue.Substring(0, equalsPosition).Trim();
            value = nameValue.Substring(equalsPosition + 1).Trim();
            return true;
        }

        /// <summary>
        /// Gets the value of the <see cref="DescriptionAttribute"/> attribute 
        /// or if not specified, the name of the enum.
        /// </summary>
        /// <typeparam name="T">The type of the enum being resolved.</typeparam>
        /// <param name="value">The value of the specific enum being resolved.</param>
        /// <param name="resourceManager">A resource manager; currently not used.</param>
        /// <returns>The description attribute or the default of ToString</returns>
        [NotNull]
        public static string GetDescription<T>([NotNull] this T value, ResourceManager resourceManager = null)
        {
            DescriptionAttribute attribute = null;
            // Find the enum type passed in
            var typeOf = typeof(T);
            // For an enum the attribute is read from the field named by the value; for any other
            // type it is read from the type itself.
            System.Reflection.MemberInfo mi = typeOf.IsEnum ? (System.Reflection.MemberInfo)typeOf.GetField(value.ToString()) : typeOf;
            if (mi == null)
                return value.ToString();
            // Get the attribute
            object[] attributes = mi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length > 0)
            {
                attribute = attributes[0] as DescriptionAttribute;
            }
            // Return the description if there is one
            if (attribute != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(attribute.Description))
                    {
                        return attribute.Description;
                    }
                }
                catch (Exception)
                {
                }
                // Return the attribute description, or default to ToString
                return attribute.Description;
            }
            return value.ToString();
        }

        /// <summary>
        /// Attempts to parse the version from the end of the file name.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="delimeter">The version delimeter (default '-').</param>
        /// <param name="trimChar">The characters to trim (default whitespace).</param>
        /// <returns>The version of the file or null.</returns>
        public static Version VersionFromName([NotNull] this string fileName, char delimeter = '-', char[] trimChar = null)
        {
            // Sanity.
            if (string.IsNullOrEmpty(fileName)) return null;

            // Example: "tool-1.2.3.zip" loses its extension, splits on '-', and the last part
            // "1.2.3" is parsed. A null trimChar trims whitespace.
            var versionInfo = System.IO.Path.GetFileNameWithoutExtension(fileName).Trim(trimChar).Split(delimeter);
            Version version;
            // Version.TryParse needs two to four numeric parts, so "tool-7" gives null.
            if (Version.TryParse(versionInfo[versionInfo.Length - 1], out version)) return version;
            return null;
        }
    }
}
