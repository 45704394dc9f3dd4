/*
 * Parses key=value command-line arguments, loads a Deployment from an XML file and hands it to
 * MsiBuilder to build an installer, using BuildGen3 for the workstation edition and BuildGen1
 * otherwise. The exit code is 1 only when a build reports failure, and 0 otherwise, even when
 * required arguments are missing.
 */
using System;
using System.IO;
using System.Reflection;
using Garmevan.ClientDeployment;

namespace Garmevan.ClientDeployment {
	internal static class Program {
		/// <summary>
		/// Entry point for the MSI creation console app.
		/// </summary>
		private static int Main(string[] args) {
			if (args.Length == 0) {
				Console.WriteLine("Parameters required");
				return 0;
			}

			Deployment deploy = null;
			string outputFile = null;
			string updateFolder = null;
			string tempFolder = null;
			// Defaults to the executable's own directory unless a "bin=" argument overrides it.
			string thisFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			foreach (string arg in args) {
				// A leading '-' or '/' is dropped, so "/output=a.msi" gives ["output", "a.msi"],
				// while a value containing another '=' yields three pieces and is ignored.
				string[] pieces = arg.TrimStart(new char[] { '-', '/' }).Split(new char[] { '=' });
				if (pieces.Length != 2) {
					continue;
				}
				switch (pieces[0].ToLower()) {
					case "input":
						deploy = Garmevan.Utils.ObjectXMLSerializer<Deployment>.Load(pieces[1]);
						// The features-and-folder UI choice is downgraded to folder-only.
						if (deploy.InstallerUIFeaturesAndFolder) {
							deploy.InstallerUIFeaturesAndFolder = false;
							deploy.InstallerUIFolderOnly = true;
						}
						break;
					case "output":
						outputFile = pieces[1];
						break;
					case "updates":
						updateFolder = pieces[1];
						break;
					case "temp":
						tempFolder = pieces[1];
						break;
					case "bin":
						thisFolder = pieces[1];
						break;
				}
			}

			// Without both input and output, nothing is built and 0 is returned.
			if (deploy != null && !string.IsNullOrEmpty(outputFile)) {
				MsiBuilder client = new MsiBuilder(deploy, thisFolder, updateFolder, outputFile, string.Empty);
				client.UpdateProgressMessage = new MsiBuilder.UpdateProgressMessageDelegate(Console.WriteLine);
				if (!string.IsNullOrEmpty(tempFolder)) {
					// The temp name is treated as a subfolder of the system temp path.
					client.TempFolder = Path.Combine(Path.GetTempPath(), tempFolder);
				}
				if (deploy.Edition == ClientEdition.WorkstationEdition) {
					if (!client.BuildGen3()) {
						return 1;
					}
				} else {
					if (!client.BuildGen1()) {
						return 1;
					}
				}
			}
			return 0;
		}
	}
}
