// Stand-in for the WiX tools: runs Debian's wixl (package wixl), which preprocesses WiX source and
// builds an MSI from it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace WixTools
{
    internal static class Wixl
    {
        /// <summary>The source with the preprocessor's work done (wixl -E): defines, $(var.X), &lt;?if?&gt;.</summary>
        public static string Preprocess(string source, IEnumerable<KeyValuePair<string, string>> defines)
        {
            var arguments = new List<string> { "-E" };
            foreach (var define in defines)
            {
                arguments.Add("-D");
                arguments.Add(define.Key + "=" + define.Value);
            }
            arguments.Add(source);
            return Run(arguments);
        }

        /// <summary>Builds the MSI (wixl -a arch -o output source).</summary>
        public static void Build(string source, string arch, string output) =>
            Run(new List<string> { "-a", arch, "-o", output, source });

        /// <summary>Returns what wixl wrote to its output; its warnings go to this tool's output (the builder's log).</summary>
        private static string Run(List<string> arguments)
        {
            var start = new ProcessStartInfo("wixl", string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process process;
            try
            {
                process = Process.Start(start);
            }
            catch (Win32Exception)
            {
                throw new InvalidOperationException("wixl was not found: install Debian's package wixl");
            }
            using (process)
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("wixl " + string.Join(" ", arguments) + " failed:" + Environment.NewLine + error.Result.Trim());
                Console.Write(error.Result);
                return output;
            }
        }

        /// <summary>Quotes one argument as Mono splits a command line (backslashes double only before a quote).</summary>
        private static string Quote(string argument) =>
            "\"" + Regex.Replace(Regex.Replace(argument, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1") + "\"";
    }
}
