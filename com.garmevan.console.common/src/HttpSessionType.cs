/*
 * Lists fourteen HTTP session kinds with explicit values 0 to 13, so each name keeps its number
 * even if members are reordered.
 */
namespace com.garmevan.console.common;

public enum HttpSessionType
{
    OnceOff          = 0,
    Fixed            = 1,
    Backup           = 2,
    Restore          = 3,
    InstantData      = 4,
    DynamicBackup    = 5,
    Report           = 6,
    WebLaunch        = 7,
    RemoteClient     = 8,
    KeepAlive        = 9,
    UploadSnapshot   = 10,
    RemoteTunnel     = 11,
    Rolling          = 12,
    Logs             = 13
}
