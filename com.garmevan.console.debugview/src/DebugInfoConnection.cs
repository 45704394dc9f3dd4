/*
 * Polls a server for debug log lines on a background thread and raises OnDebugMessage on the GTK
 * main thread with each batch. ThreadProc keeps calling getDebug with the last count it got back
 * and turns the returned messages into colored DebugEvents. A falling count or a new start date
 * counts as a server restart and clears the view. On errors the connection is dropped and polling
 * waits longer, up to MaxErrorSleepTimeMs. Xop servers also need a log session, which is created
 * lazily and discarded when the server rejects a call.
 */
#region Using Directives

using System;
using System.Configuration;
using System.Net;
using System.Threading;
using com.garmevan.console.common;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using Gdk;
using Gtk;
using NLog;
using com.garmevan.REST;
using static com.garmevan.console.common.Utils;
using xml = xmlrpc;
using EventArgs = System.EventArgs;
using Thread = System.Threading.Thread;
using Application = Gtk.Application;
using Color = Gdk.Color;

#endregion

namespace com.garmevan.console.debugview;

public class DebugInfoConnection
{
  #region Type definitions

  private static readonly Logger logger = LogManager.GetCurrentClassLogger();
  #endregion

  #region Constructors

  /// <summary>
  /// For servers with a bearer token, product servers excepted, the session is checked at once. An
  /// unauthorized expired-session error is therefore thrown from the constructor, while other
  /// failures are only logged.
  /// </summary>
  public DebugInfoConnection(ServerInfo serverInfo)
  {
    _serverInfo = serverInfo;
    if (serverInfo.HasBearerToken && serverInfo.Type != NodeType.DorlelioProductServer)
    {
      CheckBearerToken();
    }
  }

  /// <summary>
  /// Reads MaxLogErrorSleepTimeMs from app settings and falls back to 300000 ms when it is missing
  /// or not an integer. It never goes below MinErrorSleepTimeMs, so a setting of 2000 yields 5000.
  /// </summary>
  static DebugInfoConnection()
  {
    MaxErrorSleepTimeMs = 300000;
    if (int.TryParse(ConfigurationManager.AppSettings["MaxLogErrorSleepTimeMs"], out int result))
    {
      MaxErrorSleepTimeMs = Math.Max(result, MinErrorSleepTimeMs);
    }
  }
  #endregion

  #region Methods
  /// <summary>
  /// Creates a session when one is needed; otherwise it only queries the current sessions. Only an
  /// unauthorized error whose message marks the session as expired is rethrown; any other exception
  /// is logged at debug level and swallowed.
  /// </summary>
  private void CheckBearerToken()
  {
    try
    {
      if (NeedsSession(session))
      {
        session = GetLogSession();
      }
      else
      {
        GetCurrentSessions();
      }
    }
    catch (Exception ex)
    {
      if (ex is xml.XmlRpcUnauthorizedException && xml.ExceptionMessages.IsSessionExpired(ex.Message))
      {
        logger.Error(ex);
        throw;
      }

      logger.Debug(ex);
    }
  }

  /// <summary>
  /// AsSessionApi is created on first use and then reused by both session calls.
  /// </summary>
  private string GetLogSession()
  {
    if (sessionApi == null)
    {
      sessionApi = new(_serverInfo);
    }

    return sessionApi.CreateLogSession();
  }

  private void GetCurrentSessions()
  {
    if (sessionApi == null)
    {
      sessionApi = new(_serverInfo);
    }

    sessionApi.GetCurrentSessions();
  }

  private void NotifyInMainThread(DebugEvents events) => OnDebugMessage?.Invoke(this, new(events));

  /// <summary>
  /// Body of the polling thread. It runs until it is interrupted, or until an expired-session error
  /// occurs while there is no session. milliSeconds is the delay before the next poll: 1000 after a
  /// normal poll, 200 after a restart, and the backoff value after errors.
  /// </summary>
  private void ThreadProc()
  {
    NSFSCommonXmlRpc conn = null;

    _counter = -1;
    ClearLog();

    _startDate = DateTime.MinValue;

    int milliSeconds = 0;
    while (true)
    {
      try
      {
        if (milliSeconds > 0)
        {
          Thread.Sleep(milliSeconds);
        }

        if (NeedsSession(session))
        {
          session = GetLogSession();
        }

        if (conn == null)
        {
          // The connection is built lazily and reused across polls; the error path sets it to null
          // so that the next iteration rebuilds it.
          conn = GetXmlRpcConnection(_serverInfo, session);
          conn.ConnectionGroupName = "DebugView";
        }

        int oldCounter = _counter;
        DateTime oldStartDate = _startDate;
        XmlRpcStruct result = conn.getDebug(_counter);

        // count is sent back on the next call. startDate is optional in the reply and keeps its
        // previous value when absent.
        _counter = (int)result["count"];
        if (result.ContainsKey("startDate"))
        {
          _startDate = (DateTime)result["startDate"];
        }

        // For example, a previous count of 120 followed by a reply count of 15 is treated as a
        // restart. So is a start date that differs from one already seen, whereas the first start
        // date after MinValue is accepted without clearing.
        if (_counter < oldCounter || (_startDate != oldStartDate && oldStartDate != DateTime.MinValue)) // Server restarted
        {
          ClearLog();
          milliSeconds = 200;
        }
        else
        {
          Array messages = (Array)result["messages"];
          if (messages.Length > 0)
          {
            DebugEvents events = new();
            foreach (XmlRpcStruct messageStructure in messages)
            {
              string message = (string)messageStructure["txt"];
              if (string.IsNullOrEmpty(message))
              {
                continue;
              }

              // color is packed as 0xRRGGBB, and each byte cast keeps only the low 8 bits of its
              // shift. So 0xFF8000 gives red 255, green 128 and blue 0.
              int color = (int)messageStructure["color"];
              byte red = (byte)(color >> 16);
              byte green = (byte)(color >> 8);
              byte blue = (byte)color;
              Color gColor = new(red, green, blue);
              DebugEvent text = new(message, gColor);
              events.Add(text);
            }

            if (events.Count > 0)
            {
              // Batches are raised on the GTK main thread because the listener updates widgets. An
              // empty batch is not posted here, since an empty batch means clear.
              Application.Invoke(
                (_, _) =>
                {
                  NotifyInMainThread(events);
                });
            }
          }

          milliSeconds = 1000;
        }
      }
      catch (ThreadInterruptedException)
      {
        break;
      }
      // Mono hands an interrupt that comes during a request on inside a WebException.
      catch (Exception ex) when (ex.GetBaseException() is ThreadInterruptedException)
      {
        break;
      }
      catch (Exception ex)
      {
        // Any other failure disposes the connection so that the next loop creates a fresh one.
        conn?.Dispose();
        conn = null;
        logger.Debug(ex);
        if (session != null)
        {
          // With a session, a server-side XML-RPC fault is retried after 5 s with a new session;
          // any other error clears the view and backs off.
          if (ex is XmlRpcServerException)
          {
            session = null; // Invalidate the session now and retry. Likely expired.
            milliSeconds = MinErrorSleepTimeMs;
          }
          else
          {
            ClearLog();
            CheckExceptionToIncreaseSleepTime(ex, ref milliSeconds);
          }
        }
        else if (ex.Message.Contains("Server offline") && milliSeconds <= (MinErrorSleepTimeMs * 3))
        {
          // Without a session, "Server offline" errors add 5 s while the delay is at most 15 s:
          // 1000, 6000, 11000, 16000. From then on the last branch handles them.
          milliSeconds += MinErrorSleepTimeMs;
        }
        else
        {
          ClearLog();
          // An expired session in this branch ends the polling thread; other errors back off.
          if (ex is xml.XmlRpcUnauthorizedException && xml.ExceptionMessages.IsSessionExpired(ex.Message))
          {
            break;
          }

          CheckExceptionToIncreaseSleepTime(ex, ref milliSeconds);
        }
      }
    }

    // After the loop, one last getDebug is sent with keep-alive turned off, and any failure of
    // that call is ignored.
    if (conn != null)
    {
      conn.KeepAlive = false;
      try
      {
        conn.getDebug(_counter);
      }
      catch (Exception)
      {
      }
    }
  }

  /// <summary>
  /// Returns at once if the delay is already at the maximum, and raises anything below 5000 to
  /// 5000. It then adds 60000 only for web errors with status 400, 401 or 5xx, or for a receive
  /// failure that has no response, and caps the result. With the default cap the steps are 1000,
  /// 65000, 125000, 185000, 245000, 300000.
  /// </summary>
  private void CheckExceptionToIncreaseSleepTime(Exception e, ref int sleepTime)
  {
    if (sleepTime >= MaxErrorSleepTimeMs)
    {
      return;
    }

    if (sleepTime < MinErrorSleepTimeMs)
    {
      sleepTime = MinErrorSleepTimeMs;
    }

    // An ApplicationException is unwrapped one level, so a WebException inside it still counts.
    if (e is ApplicationException exception && exception.InnerException != null)
    {
      e = exception.InnerException;
    }

    if (e is not WebException exception1)
    {
      return;
    }

    if (exception1.Response != null)
    {
      HttpWebResponse response = (HttpWebResponse)exception1.Response;
      if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized ||
         (int)response.StatusCode >= 500)
      {
        sleepTime += IncErrorSleepTimeMs;
      }
    }
    else if (exception1.Status == WebExceptionStatus.ReceiveFailure)
    {
      sleepTime += IncErrorSleepTimeMs;
    }

    if (sleepTime > MaxErrorSleepTimeMs)
    {
      sleepTime = MaxErrorSleepTimeMs;
    }
  }

  /// <summary>
  /// For Xop servers where the active account server is a client hub, it connects directly with
  /// this server's credentials. Other Xop servers go through FSServiceXmlRPC with the account
  /// server's credentials, the log session and its proxy URL when proxying is on and not disabled.
  /// Every other server type connects directly with keep-alive.
  /// </summary>
  private NSFSCommonXmlRpc GetXmlRpcConnection(ServerInfo serverInfo, string session)
  {
    NSFSCommonXmlRpc conn;
    if (serverInfo.Type == NodeType.DorlelioXop || serverInfo.Type == NodeType.DorlelioXopClientHub)
    {
      if (AccountServerManager.Instance.ActiveServer.Type == NodeType.DorlelioXopClientHub)
      {
        conn = new(serverInfo.Url, serverInfo.UserName, serverInfo.Password, serverInfo.Type == NodeType.DorlelioProductServer)
        {
          KeepAlive = true
        };
      }
      else
      {
        AccountServerInfo accSrv = AccountServerManager.Instance.ActiveServer;
        string proxyUrl = accSrv != null && accSrv.ProxySsViaAs && !accSrv.ProxyDisabled ? accSrv.ProxyUrl : null;
        string activeUserNameAs5 = AccountServerManager.Instance.ActiveServer.UserName;
        string activeUserPasswordAs5 = AccountServerManager.Instance.ActiveServer.Password;
        conn = new FSServiceXmlRPC(serverInfo.Url, activeUserNameAs5, activeUserPasswordAs5, proxyUrl, false, session);
      }
    }
    else
    {
      conn = new(serverInfo.Url, serverInfo.UserName, serverInfo.Password, serverInfo.Type == NodeType.DorlelioProductServer);
      conn.KeepAlive = true;
    }

    return conn;
  }

  /// <summary>
  /// Only Xop and Xop client hub servers use a log session; for any other type this is false.
  /// </summary>
  private bool NeedsSession(string session) => session == null && (_serverInfo.Type == NodeType.DorlelioXop || _serverInfo.Type == NodeType.DorlelioXopClientHub);

  /// <summary>
  /// Posts an empty batch, which the listener treats as a clear request. It also resets the read
  /// position, so the next getDebug is sent with -1.
  /// </summary>
  private void ClearLog()
  {
    Application.Invoke(
      (_, _) =>
      {
        NotifyInMainThread(new());
      });

    _counter = -1;
    _startDate = DateTime.MinValue;
  }
  #endregion

  #region Events

  public event DebugMessageEventHandler OnDebugMessage;
  #endregion

  #region Methods

  /// <summary>
  /// Does nothing if the thread is already running, and users who are neither admins nor storage
  /// admins get no polling. The thread is a background thread, so it does not keep the process
  /// alive.
  /// </summary>
  public void Start()
  {
    if (_thread != null)
    {
      return;
    }

    if (!AccountServerManager.ActiveUserIsAdmin)
    {
      _ = AccountServerManager.Instance.ActiveServer;
      if (!AccountServerManager.ActiveUserIsStorageAdmin)
      {
        return;
      }
    }

    _thread = new(ThreadProc)
    {
      IsBackground = true
    };
    _thread.Start();
  }

  /// <summary>
  /// Interrupt wakes the thread from Sleep or from a request so that ThreadProc breaks out of its
  /// loop. Join waits at most 5000 ms, and the field is cleared either way so that Start can create
  /// a new thread.
  /// </summary>
  public void Stop()
  {
    if (_thread == null)
    {
      return;
    }

    _thread.Interrupt();
    _thread.Join(MinErrorSleepTimeMs);

    // Just in case
    _thread = null;
  }
  #endregion

  #region Fields

  private const int MinErrorSleepTimeMs = 5000;
  private const int IncErrorSleepTimeMs = 60000;
  /// <summary>
  /// Set only by the static constructor.
  /// </summary>
  private static readonly int MaxErrorSleepTimeMs;

  private string session;
  private readonly ServerInfo _serverInfo;
  private Thread _thread;
  /// <summary>
  /// Last count returned by getDebug, or -1 after a reset.
  /// </summary>
  private int _counter;
  /// <summary>
  /// DateTime.MinValue means no start date has been seen yet.
  /// </summary>
  private DateTime _startDate;
  private AsSessionApi sessionApi;
  #endregion
}
