// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PlatformServer;

/// <summary>
/// The account server's mail server, read from its SMTPsettings variable
/// ("Host=..,Port=..,User=..,Password=..,Security=NONE|TLS,LoginType=NONE|LOGIN,TestToAddress=..").
/// Reports are mailed through it for real.
/// </summary>
public class SmtpSettings
{
    public const string Variable = "SMTPsettings";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Commas outside double quotes separate the items of a settings text.</summary>
    private static readonly Regex ItemSeparator = new(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");

    public string Host { get; init; } = "";
    public string Port { get; init; } = "";
    public string User { get; init; } = "";
    public string Password { get; init; } = "";
    public bool Tls { get; init; }
    public bool Login { get; init; }

    /// <summary>The items of a settings text as name/value pairs, in order, quotes trimmed.</summary>
    public static List<KeyValuePair<string, string>> Items(string text)
    {
        var items = new List<KeyValuePair<string, string>>();
        foreach (string item in ItemSeparator.Split(text ?? ""))
        {
            string trimmed = item.Trim('"');
            int equals = trimmed.IndexOf('=');
            if (equals > 0)
            {
                items.Add(new(trimmed[..equals], trimmed[(equals + 1)..].Trim('"')));
            }
        }
        return items;
    }

    public static SmtpSettings Of(Dictionary<string, object> variables)
    {
        variables.TryGetValue(Variable, out object text);
        Dictionary<string, string> items = Items(text as string).GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First().Value);
        string Get(string name) => items.GetValueOrDefault(name) ?? "";
        return new SmtpSettings
        {
            Host = Get("Host"),
            Port = Get("Port"),
            User = Get("User"),
            Password = Get("Password"),
            Tls = Get("Security") == "TLS",
            Login = Get("LoginType") == "LOGIN"
        };
    }

    /// <summary>Why no mail can be sent through these settings, or null when host and port are usable.</summary>
    private string Problem()
    {
        if (Host.Length == 0)
        {
            return "No SMTP server is set";
        }
        return int.TryParse(Port, out int port) && port > 0 && port < 65536 ? null : "The SMTP port '" + Port + "' is not valid";
    }

    /// <summary>Opens a TCP connection to the mail server: null when it answers, else what went wrong.</summary>
    public string TestConnection()
    {
        string problem = Problem();
        if (problem != null)
        {
            return problem;
        }
        try
        {
            using var client = new TcpClient();
            if (!client.ConnectAsync(Host, int.Parse(Port)).Wait(Timeout))
            {
                return "Timed out connecting to the SMTP server " + Host + ":" + Port;
            }
            return null;
        }
        catch (Exception e)
        {
            return "Could not connect to the SMTP server " + Host + ":" + Port + ": " + (e.GetBaseException().Message);
        }
    }

    /// <summary>Sends the message through the mail server: null when it was accepted, else what went wrong.</summary>
    public string Send(MailMessage message)
    {
        string problem = Problem();
        if (problem != null)
        {
            return problem;
        }
        try
        {
            using var client = new SmtpClient(Host, int.Parse(Port))
            {
                EnableSsl = Tls,
                Timeout = (int)Timeout.TotalMilliseconds,
                DeliveryMethod = SmtpDeliveryMethod.Network
            };
            if (Login)
            {
                client.Credentials = new NetworkCredential(User, Password);
            }
            client.Send(message);
            return null;
        }
        catch (Exception e) when (e is SmtpException || e is InvalidOperationException || e is FormatException)
        {
            return "The SMTP server " + Host + ":" + Port + " did not take the mail: " + e.GetBaseException().Message;
        }
    }
}
