namespace com.garmevan.REST.Structs
{
    /// <summary>
    /// Body of PUT api/storage/pools/{id}/password.
    /// </summary>
    public class StoragePoolPasswordChange
    {
        public string oldPassword;
        public string newPassword;
    }
}
