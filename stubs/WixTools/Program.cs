// Stand-in for the WiX tools candle.exe and light.exe (Windows programs) that the client deployment
// program runs: hands their work on to Debian's wixl. The same exe is built as candle.exe and copied
// to light.exe; it acts by its own file name.
using System;
using System.IO;
using System.Reflection;

namespace WixTools
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string tool = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
            try
            {
                var arguments = new ToolArguments(args);
                return tool == "light" ? Light.Run(arguments) : Candle.Run(arguments);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(tool + ": error: " + ex.Message);
                return 1;
            }
        }
    }
}
