using System.Reflection;
[assembly: AssemblyTitle("backupagentsview")]
[assembly: AssemblyDescription("backupagentsview")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
