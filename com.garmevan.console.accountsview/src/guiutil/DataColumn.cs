namespace com.garmevan.console.guiutil
{
    /// <summary>
    /// Column numbers shared by the accounts view's stores: the name column of the left tree
    /// (Name) and the account rows' mirroring flag, shown as a trash can (TrashCanEnabled).
    /// </summary>
    public enum DataColumn
    {
        Name = 1,
        TrashCanEnabled = 7
    }
}
