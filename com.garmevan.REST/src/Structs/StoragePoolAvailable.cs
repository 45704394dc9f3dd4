namespace com.garmevan.REST.Structs
{
    /// <summary>
    /// A storage pool a group may use, and whether the group uses it.
    /// </summary>
    public class StoragePoolAvailable
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Selected { get; set; }
    }
}
