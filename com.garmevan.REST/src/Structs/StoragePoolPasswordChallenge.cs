namespace com.garmevan.REST.Structs
{
    /// <summary>
    /// Body of PUT api/storage/pools/{id}/password/challenge.
    /// </summary>
    public class StoragePoolPasswordChallenge
    {
        public string currentPassword;
    }
}
