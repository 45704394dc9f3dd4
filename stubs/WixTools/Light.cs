// Stand-in for the WiX linker light.exe: puts in the localization strings (-loc) and the WiX
// variables (-d), then hands the source to wixl, which builds the MSI. wixl has no WixUI extension
// (-ext WixUIExtension.dll) and no UIRef: the dialog set the source names is left out of the MSI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WixTools
{
    internal static class Light
    {
        private static readonly Regex BindVariable = new Regex(@"!\((loc|wix)\.([^)]+)\)");

        public static int Run(ToolArguments arguments)
        {
            if (arguments.Sources.Count != 1 || arguments.Out == null)
                throw new ArgumentException("one object file and -out expected");
            var strings = new Dictionary<string, string>();
            foreach (string localization in arguments.Localizations)
                foreach (XElement text in XDocument.Load(localization).Descendants().Where(e => e.Name.LocalName == "String"))
                    if (!strings.ContainsKey((string)text.Attribute("Id")))
                        strings.Add((string)text.Attribute("Id"), text.Value);
            var variables = arguments.Defines.GroupBy(d => d.Key).ToDictionary(g => g.Key, g => g.Last().Value);

            XDocument document = XDocument.Load(arguments.Sources[0]);
            foreach (XAttribute attribute in document.Descendants().Attributes())
                attribute.Value = Bind(attribute.Value, strings, variables);
            foreach (XText text in document.DescendantNodes().OfType<XText>())
                text.Value = Bind(text.Value, strings, variables);
            foreach (XElement ui in document.Descendants().Where(e => e.Name.LocalName == "UIRef").ToList())
            {
                Console.WriteLine("light: UIRef " + (string)ui.Attribute("Id") + " (WixUI extension) left out: wixl has no WixUI dialogs");
                ui.Remove();
            }
            // wixl finds file sources only by paths relative to its working folder.
            foreach (XAttribute source in document.Descendants().Attributes()
                         .Where(a => (a.Name.LocalName == "Source" || a.Name.LocalName == "SourceFile") && Path.IsPathRooted(a.Value)))
                source.Value = Relative(Environment.CurrentDirectory, source.Value);
            XElement package = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Package");
            string arch = (string)package?.Attribute("Platform") ?? "x86";

            string linked = Path.ChangeExtension(arguments.Sources[0], ".linked.wxs");
            document.Save(linked);
            Wixl.Build(linked, arch, arguments.Out);
            Console.WriteLine("light (wixl): " + linked + " -> " + arguments.Out);
            return 0;
        }

        private static string Relative(string folder, string path)
        {
            string[] from = Path.GetFullPath(folder).TrimEnd('/').Split('/'), to = Path.GetFullPath(path).Split('/');
            int common = 0;
            while (common < from.Length && common < to.Length && from[common] == to[common])
                common++;
            return string.Join("/", Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common)));
        }

        /// <summary>!(loc.Id) from the localization files, !(wix.Name) from -d; an unknown one is an error, as in light.</summary>
        private static string Bind(string value, Dictionary<string, string> strings, Dictionary<string, string> variables) =>
            BindVariable.Replace(value, m =>
            {
                var table = m.Groups[1].Value == "loc" ? strings : variables;
                if (!table.TryGetValue(m.Groups[2].Value, out string bound))
                    throw new InvalidDataException("The " + (m.Groups[1].Value == "loc" ? "localization" : "WiX") + " variable " + m.Value + " is unknown.");
                return bound;
            });
    }
}
