using System.Reflection;
using com.garmevan.console.common;
using Xunit;

namespace tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Forgets the loaded settings and server list, as a new start of the program would.
        /// </summary>
        internal static void Restart()
        {
            typeof(AppSettings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            AccountServerManager.Instance = new AccountServerManager();
        }

        [Fact]
        public void ServersLayoutAndOptionsSurviveARestart()
        {
            // GTK# registers GLib's types once a process; the started console must do it first
            ConsoleApp.Instance.ToString();
            AppSettings.AppDataDir = Program.TempFolder();
            Restart();
            AccountServerManager.Instance.Add(new AccountServerInfo(NodeType.AccountServer, "Lab", "127.0.0.1", "4443") { UserName = "Admin", Folder = "Labs" });
            AppSettings.Instance.reconnectOnStartUp = false;
            AppSettings.Instance.proxyType = ProxyType.NoProxy;
            AppSettings.Instance.defaultNameServer = "admin@127.0.0.1:4443";
            AppSettings.Instance.windowLayouts.Add(new WindowLayouts.WindowLayout { Name = "dialog", Width = 300, Height = 200 });
            AppSettings.Instance.Save();

            Restart();
            AppSettings settings = AppSettings.Instance;

            AccountServerInfo server = Assert.Single(AccountServerManager.Instance.SortedList()) as AccountServerInfo;
            Assert.Equal("Lab", server.ServerName);
            Assert.Equal("admin@127.0.0.1:4443", server.UniqueName);
            Assert.Equal("Labs", server.Folder);
            Assert.False(settings.reconnectOnStartUp);
            Assert.Equal(ProxyType.Direct, settings.proxyType);
            Assert.Equal("admin@127.0.0.1:4443", settings.defaultNameServer);
            Assert.Equal(300, settings.windowLayouts[0].Width);
        }
    }
}
