using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MultiSportFirmwareReprogrammer.Services
{
	public static class FwpUnzipper
	{
		/// <summary>
		/// Unzips the compressed firmware file to extract a .s19 and .xml file and returns
		/// </summary>
		/// <param name="fwpPath"></param>
		/// <param name="s19Path"></param>
		/// <param name="xmlPath"></param>
		/// <returns></returns>
		public static bool TryUnzip(string fwpPath, out string s19Path, out string xmlPath)
		{
			s19Path = string.Empty;
			xmlPath = string.Empty;

			if (!File.Exists(fwpPath))
			{
				return false;
			}

			// Unpacks into a new random temp folder each time, so earlier extractions do not
			// collide.
			string directoryName = Path.GetFileNameWithoutExtension(fwpPath) + "-Contents";

			var outputPath = Path.Combine(GetTemporaryDirectory(), directoryName);

			try
			{
				if (Directory.Exists(outputPath))
				{
					// Directory.Delete without recursion throws on a folder that is not empty;
					// that exception is caught below and the method returns false.
					Directory.Delete(outputPath);
				}

				ZipFile.ExtractToDirectory(fwpPath, outputPath);

				var directoryInfo = new DirectoryInfo(outputPath);

				var allChildFiles = directoryInfo.GetFiles();

				// The package must hold exactly two top-level files.
				if (allChildFiles.Count() != 2)
				{
					return false;
				}

				var s19File = allChildFiles.FirstOrDefault(file => file.Extension.ToLower() == ".s19");
				var xmlFile = allChildFiles.FirstOrDefault(file => file.Extension.ToLower() == ".xml");

				if (s19File == null || xmlFile == null)
				{
					return false;
				}

				s19Path = s19File.FullName;
				xmlPath = xmlFile.FullName;

				return true;
			}
			catch (Exception)
			{
				// Any zip or IO error is reported as false instead of being thrown.
				return false;
			}
		}

		/// <summary>
		/// Gets a temporary directory, trying with another name if one with the same name already exists
		/// </summary>
		/// <returns></returns>
		private static string GetTemporaryDirectory()
		{
			string tempDirectory;
			do
			{
				tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			} while (Directory.Exists(tempDirectory));
			Directory.CreateDirectory(tempDirectory);

			return tempDirectory;
		}
	}
}
