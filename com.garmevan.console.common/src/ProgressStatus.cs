namespace com.garmevan.console.common
{
    /// <summary>
    /// Activity of a live task, as the platform numbers it (the status of GetUsersRealtime). The
    /// order follows the progress view's activity names; Other collects every activity the view
    /// does not count on its own.
    /// </summary>
    public enum ProgressStatus
    {
        NotLoggedIn = 0,
        Unknown = 1,
        LoggedIn = 2,
        Rollup = 3,
        Monthend = Rollup,
        Backup = 4,
        Restore = 5,
        Mirror = 6,
        AccountMove = 7,
        IntegrityCheck = 8,
        SanityCheck = IntegrityCheck,
        SpeedTest = 9,
        AccountDelete = 10,
        Maintenance = 11,
        BriefCase = 12,
        Hsm = 13,
        Search = 14,
        SnapshotImport = 15,
        SnapshotExport = 16,
        BackupFinalisation = 17,
        ManageSmallFiles = 18,
        RestoreFromTape = 19,
        Update = 20,
        HsmTransfer = 21,
        DataConversion = 22,
        AccountAttachment = 23,
        Archive = 24,
        SnapshotUpload = 25,
        DataVerification = 26,
        DV = DataVerification,
        ContentScanning = 27,
        Other = 28
    }
}
