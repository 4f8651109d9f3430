using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace School.Updater.Worker
{
	class Program
	{
		private static string _updateFilesTempPath;
		private static string _executableFileTempPath;
		private static string _executableFileName;

		static void Main(string[] args)
		{
			// Exactly three arguments are required; with any other count nothing is touched.
			if (args.Length == 0 || args.Length != 3)
			{
				return;
			}

			// Proccess params from the main app
			_updateFilesTempPath = args[0];
			_executableFileTempPath = args[1];
			_executableFileName = args[2];

			// General paths
			string executableFileAppDir = System.Windows.Forms.Application.StartupPath;
			// StartupPath has no trailing separator, so the file name passed in must begin with
			// one or the path runs the folder and name together.
			string executableFilePath = executableFileAppDir + _executableFileName;

			// Replace the executable file
			Thread.Sleep(2000);
			try
			{
				if (File.Exists(executableFilePath))
				{
					File.SetAttributes(executableFilePath, FileAttributes.Normal);
					File.Delete(executableFilePath);
				}
			}
			catch (Exception)
			{
			}

			// Second attempt after a longer wait, since the first delete fails silently while the
			// old process still holds the file; a failure here stops the update with its error
			// rather than extracting files for, and relaunching, an old or missing executable.
			Thread.Sleep(3000);
			try
			{
				if (File.Exists(executableFilePath))
				{
					File.SetAttributes(executableFilePath, FileAttributes.Normal);
					File.Delete(executableFilePath);
				}

				File.Move(_executableFileTempPath, executableFilePath);
			}
			catch (Exception)
			{
				throw;
			}

			// Copy other library files
			UnzipUpack(_updateFilesTempPath, executableFileAppDir);

			// Change the TCP port
			RegistryKey sqlParameters = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\SHOHOZSERVER\\MSSQLServer\\SuperSocketNetLib\\Tcp\\", true);

			// Without this instance's key the updater stops here, so no firewall rule is added and
			// the application is not restarted.
			if (sqlParameters == null)
			{
				return;
			}

			sqlParameters.SetValue("TcpPort", "2020");
			sqlParameters.Close();

			// Add a firewall rute
			var addFirewallRule = new Process();
			ProcessStartInfo startAddFirewallRule = new ProcessStartInfo("cmd.exe")
			{
				UseShellExecute = false,
				WindowStyle = ProcessWindowStyle.Hidden,
				Verb = "runas",
				Arguments = "/C netsh advfirewall firewall add rule name=\"School\" dir=in action=allow protocol=TCP localport=2020"
			};
			addFirewallRule.StartInfo = startAddFirewallRule;
			addFirewallRule.Start();
			// Waits for the rule to be added before relaunching the application that listens on
			// the port.
			addFirewallRule.WaitForExit();

			// Run the main executable file
			Thread.Sleep(1000);
			var startInfo = new ProcessStartInfo
			{
				Verb = "runas",
				UseShellExecute = true,
				FileName = executableFilePath
			};

			Process.Start(startInfo);
		}

		private static void UnzipUpack(string upackFile, string targetDirectory)
		{
			var zip = new Zip();
			zip.Unzip(upackFile, targetDirectory, true);
		}
	}
}
