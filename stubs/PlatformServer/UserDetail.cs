// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>
/// What the user-access area knows of a console user beyond the platform's User record. OwnRights
/// and OwnViews are the rights and views given to the user directly (by the seed); the user's
/// roles add theirs to them.
/// </summary>
public class UserDetail
{
    public int Id { get; set; }
    public string Description { get; set; } = "";
    public string EmailAddress { get; set; } = "";
    public int TenantId { get; set; }
    public bool HasProviderId { get; set; }
    public string[] Brands { get; set; } = Array.Empty<string>();
    public bool Disabled { get; set; }
    public bool Locked { get; set; }
    public List<string> OwnRights { get; set; } = new();
    public List<string> OwnViews { get; set; } = new();
}
