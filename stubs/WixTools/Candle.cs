// Stand-in for the WiX compiler candle.exe: the preprocessing is handed on to wixl; wixl has no
// object format, so the "object" it writes is the preprocessed source, which the light stand-in links.
using System;
using System.IO;

namespace WixTools
{
    internal static class Candle
    {
        /// <summary>
        /// candle -p&lt;file&gt; &lt;source&gt;: preprocess only, into file. candle -out &lt;x.wixobj&gt; &lt;source&gt;:
        /// compile, here the preprocessed source written as the object.
        /// </summary>
        public static int Run(ToolArguments arguments)
        {
            if (arguments.Sources.Count != 1)
                throw new ArgumentException("one source file expected, got " + arguments.Sources.Count);
            string source = arguments.Sources[0];
            string output = arguments.PreprocessFile ?? arguments.Out ?? Path.ChangeExtension(source, ".wixobj");
            File.WriteAllText(output, Wixl.Preprocess(source, arguments.Defines));
            Console.WriteLine("candle (wixl -E): " + source + " -> " + output);
            return 0;
        }
    }
}
