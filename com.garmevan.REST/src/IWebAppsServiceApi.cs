/*
 * Declares the contract for building a search portal URL from an endpoint, session and group.
 */
namespace com.garmevan.REST
{
    public interface IWebAppsServiceApi
    {
        string GetSearchPortalUrl(string endpoint, string session, string groupName, string groupGuid);
    }
}
