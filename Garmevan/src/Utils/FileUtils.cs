using System;
using System.IO;
using System.Text;

namespace Garmevan.Utils
{
	public class FileUtils
	{
		/// <summary>
		/// The file is overwritten as ASCII, so characters outside ASCII are not preserved.
		/// </summary>
		public static void StringToFile(string data, string fileName)
		{
			using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.ASCII))
			{
				sw.Write(data);
			}
		}

		public static string FileToString(string fileName)
		{
			using (StreamReader sr = new StreamReader(fileName, Encoding.ASCII))
			{
				return sr.ReadToEnd();
			}
		}

		/// <summary>
		/// This builds a unique path under the temp directory without creating anything there.
		/// </summary>
		public static string GetTempFileName()
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		}

		/// <summary>
		/// The GUID-named path is created as a directory before it is returned.
		/// </summary>
		public static string GetTempFolderName()
		{
			string tempFN = GetTempFileName();
			Directory.CreateDirectory(tempFN);
			return tempFN;
		}
	}
}
