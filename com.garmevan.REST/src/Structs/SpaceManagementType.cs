namespace com.garmevan.REST.Structs
{
    /// <summary>
    /// How a storage pool picks the server for a new account: by hand, by a free-space threshold,
    /// or by a custom rule.
    /// </summary>
    public enum SpaceManagementType
    {
        Manual = 0,
        Threshold = 1,
        Custom = 2
    }
}
