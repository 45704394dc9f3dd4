/*
 * Names the pages of a group dialogue. Each value's number is its position, starting at zero.
 */
namespace com.garmevan.console.accountsview.Enums
{
    public enum GroupDialoguePages
    {
        Admin,
        Notification,
        Expiry,
        Roll_ups,
        Retention,
        Messages,
        Updates,
        Profiling,
        Licences,
        Features,
        Permissions,
    };
}
