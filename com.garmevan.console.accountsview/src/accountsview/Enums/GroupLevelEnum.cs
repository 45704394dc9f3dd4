namespace com.garmevan.console.common.Enums
{
    /// <summary>
    /// The level of a collection in the reseller hierarchy, as the level id sent by
    /// PATCH api/backup/groups/{id} (None is sent as null, BaseProduct goes with a product id).
    /// </summary>
    public enum GroupLevelEnum
    {
        None = 0,
        Root = 1,
        Marketplace = 2,
        Reseller = 3,
        Company = 4,
        BaseProduct = 5,
        Product = 6,
        Unknown = 7
    }
}
