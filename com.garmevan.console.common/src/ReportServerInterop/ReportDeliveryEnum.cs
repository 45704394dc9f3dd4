namespace ReportServerInterop
{
    /// <summary>
    /// How a scheduled report is delivered. The console names the two kinds both ways
    /// (Email/FTP and EMAIL_DELIVERY/FTP_DELIVERY); the long names are the same values.
    /// </summary>
    public enum ReportDeliveryEnum
    {
        Email,
        FTP,
        EMAIL_DELIVERY = Email,
        FTP_DELIVERY = FTP
    }
}
