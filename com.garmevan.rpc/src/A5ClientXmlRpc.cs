using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using CookComputing.XmlRpc;
using com.garmevan.ssl;
using NLog;

namespace com.garmevan.rpc
{
  /// <summary>
  /// A5ClientXmlRpc class implements the XML-RPC Client, based on the CookComputing.XmlRpc library,
  /// allowing the connecting to XML-RPC servers. This class extends the XmlRpcClientProtocol
  /// library class, adding new functionality/behavior and common client configuration.
  /// </summary>
  public class A5ClientXmlRpc : XmlRpcClientProtocol
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public const string Authorization = "Authorization";

    private string appVersion;
    private string password;
    protected string username;
    private readonly bool forceBasicAuth;

    public static string BearerToken { get; private set; }

    /// <summary>
    /// Process-wide setup: it adds a validation callback to ServicePointManager and replaces its
    /// protocol set, so it affects every HTTPS request in the process. Each call appends the
    /// callback again, so it is meant to run once at startup.
    /// </summary>
    public static void SetupSSL()
    {
      // add our certificate checker to .NET ServicePointManager certificate validation callback list
      ServicePointManager.ServerCertificateValidationCallback += OnServerCertificateValidation;

      // enable TLS 1.1, and 1.2 protocols - required for .NET 4.5 (TLS1.1 & 1.2 are disabled by default)
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                            | SecurityProtocolType.Tls11
                                            | SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Default A5ClientXmlRpc constructor.
    /// </summary>
    public A5ClientXmlRpc()
      : this(null, null, false)
    {
    }

    /// <summary>
    /// Constructs an A5ClientXmlRpc, configuring the username, password and forced authentication
    /// method to perform when communicating with a server.
    /// </summary>
    /// <param name="username">Username used to connect to the server (required).</param>
    /// <param name="password">Password used to connect to the server (required).</param>
    /// <param name="forceBasicAuth">Flag to indicate whether or not to force the Basic authentication method (optional - defaults to 'false').</param>
    public A5ClientXmlRpc(string username, string password, bool forceBasicAuth = false)
    {
      this.username = username;
      this.password = password;
      this.forceBasicAuth = forceBasicAuth;
      // The Authorization header is built here from the username, password and forceBasicAuth just
      // assigned, so those three assignments must come first. Because BearerToken is static, a
      // token set later does not reach this instance until UpdateAuthorizationHeader runs again.
      UpdateAuthorizationHeader();
      // Only deflate is offered as a response encoding.
      Headers.Add("Accept-Encoding", "deflate");
      UseIndentation = false;
      UserAgent = UserAgentInfo.Instance.ToString();
    }

    /// <summary>
    /// Constructs an A5ClientXmlRpc, configuring the url, username and password properties.
    /// </summary>
    /// <param name="url">URL of the XML-RPC to connect to (required).</param>
    /// <param name="username">Username used to connect to the server (required).</param>
    /// <param name="password">Password used to connect to the server (required).</param>
    public A5ClientXmlRpc(string url, string username, string password, bool forceBasicAuth = false)
      : this(username, password, forceBasicAuth)
    {
      if (url == null)
        return;

      if (url.IndexOf("://") > 0)
        Url = url;
      else
        Url = "https://" + url;

      // ConnectionGroupName allows us to generate unique
      // connections per uid:pwd@server so that each one's
      // ServicePoint.ConnectionLimit doesn't conflict.
      ConnectionGroupName = username + "@" + url;
      // The "Basic:" prefix keeps Basic-auth clients apart from token clients with the same user
      // and server, so they never share pooled connections.
      if (forceBasicAuth)
        ConnectionGroupName = "Basic:" + ConnectionGroupName;
    }

    /// <summary>
    /// Returns the application version of the 'running' executing binary.
    /// </summary>
    /// <value>Application version of running executable, otherwise 'null'.</value>
    public string AppVersion
    {
      get
      {
        // The version is worked out once and cached. An empty result is never cached, so each read
        // retries the lookup and logs again.
        if (string.IsNullOrEmpty(appVersion))
        {
          var asm = Assembly.GetEntryAssembly();
          // The file version from the executable comes first. The assembly version is used only
          // when there is no file version, and the result stays null when there is no entry
          // assembly.
          if (asm != null && asm.Location != null)
          {
            var ver = FileVersionInfo.GetVersionInfo(asm.Location);
            appVersion = ver.FileVersion;
          }

          if (string.IsNullOrEmpty(appVersion) && asm != null)
          {
            appVersion = asm.GetName().Version.ToString();
          }
          logger.Info("Version: {0}", appVersion);
        }
        return appVersion;
      }
    }

    /// <summary>
    /// Username used when communicating to the server.
    /// </summary>
    /// <value>Username corresponding to a valid user.</value>
    public string Username
    {
      get { return username; }
      set
      {
        username = value;
        // Changing the username rebuilds the header straight away, so the next call uses the new
        // credentials.
        UpdateAuthorizationHeader();
      }
    }

    /// <summary>
    /// Passsword used when communicating to the server.
    /// </summary>
    /// <value>Password of the corresponding 'Username' property value.</value>
    public string Password
    {
      get { return password; }
      set
      {
        password = value;
        // Same as Username: the header is rebuilt so it matches the new password.
        UpdateAuthorizationHeader();
      }
    }

    /// <summary>
    /// Sets the JWT bearer token used for Bearer authentication.
    /// </summary>
    /// <param name="bearerToken">JWT token (scope: agent).</param>
    public static void SetBearerToken(string bearerToken)
    {
      BearerToken = bearerToken;
    }

    /// <summary>
    /// Validates SSL connection certificates, by calling our OpenSSLCerts class static method IsCertificateValid().
    /// </summary>
    /// <param name="sender">The object requesting validation.</param>
    /// <param name="certificate">X509 certificate to verify.</param>
    /// <param name="chain">.NET cert chain object for verifying certs.</param>
    /// <param name="sslPolicyErrors">SSL policy validation flags.</param>
    /// <returns>'true' if the certificate is valid, 'false' otherwise.</returns>
    private static bool OnServerCertificateValidation(object sender, X509Certificate certificate,
                                                      X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      return OpenSSLCerts.IsCertificateValid(sender, certificate, chain, sslPolicyErrors);
    }

    /// <summary>
    /// Any existing Authorization header is removed first so there is only ever one. Basic is used
    /// when there is no token or when forceBasicAuth is set; otherwise Bearer is used. For example,
    /// user "u" with password "p" becomes "Basic dTpw", the Base64 of "u:p".
    /// </summary>
    public void UpdateAuthorizationHeader()
    {
      if (Headers[Authorization] != null)
        Headers.Remove(Authorization);
      if (string.IsNullOrEmpty(BearerToken) || forceBasicAuth)
      {
        // A null username or password concatenates as an empty string, so a client built with no
        // credentials still sends "Basic " followed by the Base64 of ":".
        string strAuth = username + ":" + password;
        byte[] bytesAuth = System.Text.Encoding.UTF8.GetBytes(strAuth);
        string strAuthEncoded = Convert.ToBase64String(bytesAuth);
        Headers.Add(Authorization, "Basic " + strAuthEncoded);
      }
      else
      {
        Headers.Add(Authorization, "Bearer " + BearerToken);
      }
    }
  }
}
