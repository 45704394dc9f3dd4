namespace com.garmevan.console.accountsview.Enums
{
    /// <summary>
    /// What the add-group wizard creates: a backup group, a collection (a group of groups), or
    /// nothing chosen yet (Default). Account is what the old one-page add dialog reports.
    /// </summary>
    public enum GroupingType
    {
        Default,
        Group,
        GroupOfCollections,
        Account
    }
}
