// Stand-in for the WiX tools: the command line of candle and light, as the client deployment
// program writes it.
using System.Collections.Generic;

namespace WixTools
{
    /// <summary>
    /// -dName=Value (defines), -p&lt;file&gt; (candle: preprocess into file), -out &lt;file&gt;,
    /// -loc &lt;file&gt; and -ext &lt;file&gt; (light); other switches (-nologo, -v, -ss, -sh, -spdb, -sval,
    /// -trace) change nothing here; the rest are the source files.
    /// </summary>
    internal sealed class ToolArguments
    {
        public readonly List<KeyValuePair<string, string>> Defines = new List<KeyValuePair<string, string>>();
        public readonly List<string> Localizations = new List<string>();
        public readonly List<string> Extensions = new List<string>();
        public readonly List<string> Sources = new List<string>();
        public string PreprocessFile;
        public string Out;

        public ToolArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "-out" && i + 1 < args.Length)
                    Out = args[++i];
                else if (arg == "-loc" && i + 1 < args.Length)
                    Localizations.Add(args[++i]);
                else if (arg == "-ext" && i + 1 < args.Length)
                    Extensions.Add(args[++i]);
                else if (arg.StartsWith("-d") && arg.Length > 2)
                {
                    int equals = arg.IndexOf('=');
                    Defines.Add(equals < 0
                        ? new KeyValuePair<string, string>(arg.Substring(2), string.Empty)
                        : new KeyValuePair<string, string>(arg.Substring(2, equals - 2), arg.Substring(equals + 1)));
                }
                else if (arg.StartsWith("-p") && arg.Length > 2)
                    PreprocessFile = arg.Substring(2);
                else if (!arg.StartsWith("-"))
                    Sources.Add(arg);
            }
        }
    }
}
