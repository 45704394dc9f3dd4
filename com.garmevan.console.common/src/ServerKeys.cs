/*
 * Names under which server-info values are looked up; ServerInfoMapper keys its handlers by them,
 * and Cert alone is lower-case.
 */
namespace com.garmevan.console.common
{
	public class ServerKeys
	{
	  public const string ServerGuid = "ServerGuid";
	  public const string Bindings   = "Bindings";
	  public const string Cert       = "cert";
	  public const string IPList      = "IPList";
	  public const string Title       = "Title";
	  public const string Version     = "Version";
	  public const string Platform    = "Platform";
	  public const string Processor   = "Processor";
	}
}
