/*
 * Ways a notification can be delivered, with None as the zero value.
 */
namespace com.garmevan.console.accountsview.Enums
{
    public enum NotificationType
    {
        None,
        Telephone,
        Email,
        TelephoneAndEmail,
        Website
    }
}
