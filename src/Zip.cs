/*
 * Extracts a zip archive into a target directory using DotNetZip. Entries whose resolved path
 * would land outside that directory are skipped, and overwrite decides whether existing files are
 * replaced silently.
 */
using System;
using System.IO;
using Ionic.Zip;

namespace School.Updater.Worker
{
	class Zip
	{
		public void Unzip(string zipFile, string targetDirectory, bool overwrite)
		{
			//Read zip file
			using (ZipFile zip = Ionic.Zip.ZipFile.Read(zipFile))
			{
				foreach ( ZipEntry entry in zip )
				{
					// An entry such as "../x.dll" resolves outside the target, so it is skipped
					// rather than extracted.
					if (!IsInsideDirectory(targetDirectory, entry.FileName))
					{
						continue;
					}

					if (overwrite)
					{
						//Extract with overwriting
						entry.Extract(targetDirectory, ExtractExistingFileAction.OverwriteSilently);
					}
					else
					{
						entry.Extract(targetDirectory);
					}
				}
			}
		}

		private static bool IsInsideDirectory(string baseDirectory, string entryName)
		{
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
			string baseWithSeparator = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
			// The trailing separator stops base "C:\app" from matching "C:\app2\x". The equality
			// branch accepts an entry that resolves to the base itself.
			return fullPath.StartsWith(baseWithSeparator, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar), basePath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
		}
	}
}
