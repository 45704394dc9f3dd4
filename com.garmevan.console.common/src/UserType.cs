namespace com.garmevan.console.common
{
    /// <summary>
    /// Which console users a user query returns: all, classic (platform) users or tenant users.
    /// </summary>
    public enum UserType
    {
        All = 0,
        Classic = 1,
        Tenant = 2
    }
}
