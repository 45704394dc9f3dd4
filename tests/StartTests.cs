using System.IO;
using Xunit;

namespace tests
{
    public class StartTests
    {
        [Fact]
        public void TheProgramStartsAndKeepsRunningInItsLoop()
        {
            using (var program = new Program(Program.TempFolder()))
            {
                Assert.False(program.Exited(8000), program.Output);
                Assert.DoesNotContain("Unhandled Exception", program.Output);
            }
        }

        [Fact]
        public void UninstallRemovesTheSettingsAndInstantDataFoldersAndExits()
        {
            string home = Program.TempFolder();
            string brand = Path.Combine(home, "Garmevan Pro");
            Directory.CreateDirectory(Path.Combine(brand, "Console"));
            File.WriteAllText(Path.Combine(brand, "Console", "settings.xml"), "<AppSettings/>");
            Directory.CreateDirectory(Path.Combine(brand, "InstantData", "provider"));
            string readOnly = Path.Combine(brand, "InstantData", "provider", "agent.dat");
            File.WriteAllText(readOnly, "x");
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            Directory.CreateDirectory(Path.Combine(home, "Other"));

            using (var program = new Program(home, "-uninstall"))
                Assert.True(program.Exited(30000), program.Output);

            Assert.False(Directory.Exists(Path.Combine(brand, "Console")));
            Assert.False(Directory.Exists(Path.Combine(brand, "InstantData")));
            Assert.True(Directory.Exists(Path.Combine(home, "Other")));
        }
    }
}
