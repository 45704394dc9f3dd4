using System.Linq;
using Xunit;

namespace tests
{
    /// <summary>Login to the stand-in platform server and the connected session.</summary>
    public partial class ConsoleTests
    {
        [Fact, Order(0)]
        public void OnStartTheDefaultPlatformIsReconnectedOnceThePasswordIsGiven()
        {
            const string login = "Reconnect to Stand-in";
            UI.WaitForWindow(login);
            UI.Type(login, "Password:", "admin");
            UI.Click(login, "Connect");
            UI.WaitFor(() => ConsoleDriver.StatusTextOnGtk() == "Connected to: Stand-in - Logged on as: admin", "the connected status");

            Assert.EndsWith("[Stand-in]", UI.MainTitle());
            Assert.Contains(App.Server.Calls, c => c.StartsWith("admin service.SPLogin"));
            Assert.Contains("Storage Management", UI.ViewButtons());
            Assert.Equal(new[] { "Disconnect" }, UI.MenuItems("Connections", "Stand-in"));
        }
    }
}
