/*
 * Contract for a login routing answer: prompt label, tenant name and URL, password flag, Auth0
 * settings and a read-only AuthMode.
 */
namespace com.garmevan.console.common;

public interface ILoginRouteResponse
{
    public string PromptLabel { get; set; }
    public string TenantBaseUrl { get; set; }
    public bool PasswordRequired { get; set; }
    public string TenantName { get; set; }
    public AuthMode AuthMode { get; }
    public string Auth0Domain { get; set; }
    public string Auth0ClientId { get; set; }
    public string Auth0Audience { get; set; }
}
