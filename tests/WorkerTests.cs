/*
 * These tests drive the worker end to end on a throwaway fixture. The constructor builds an app
 * folder holding old files, an update archive and a new executable script. Run starts the worker
 * as a separate mono process and waits for it to exit. The assertions then inspect the files, the
 * registry values and the firewall log the worker left behind. The registry store is static, so
 * the test process and every worker it starts share one store, while each test gets its own fresh
 * folder tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

namespace School.Updater.Worker.Tests
{
	// Runs the built worker as the main application does: from its own folder, under mono, with
	// the cmd.exe stand-in on PATH and Mono's registry store in a temp folder.
	public class WorkerTests : IDisposable
	{
		private const string InstanceKey = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\SHOHOZSERVER\\MSSQLServer\\SuperSocketNetLib\\Tcp";
		/// <summary>
		/// A shell script that writes relaunched.txt beside itself, so once it has been moved into
		/// the app folder and run, that file appears in _app.
		/// </summary>
		private const string NewExecutable = "#!/bin/sh\necho relaunched > \"$(dirname \"$0\")/relaunched.txt\"\n";
		/// <summary>
		/// Static so that every test in this process writes its registry keys to the same store
		/// that Run hands to the worker.
		/// </summary>
		private static readonly string Store = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly string _app;
		private readonly string _archive;
		private readonly string _newExecutable;

		static WorkerTests()
		{
			// Set before this class touches Registry, so that Registry.LocalMachine in the tests
			// below reads and writes this store.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);
		}

		public WorkerTests()
		{
			_app = Path.Combine(_root, "app");
			_archive = Path.Combine(_root, "update.zip");
			_newExecutable = Path.Combine(_root, "temp", "School.exe");
			Directory.CreateDirectory(_app);
			Directory.CreateDirectory(Path.GetDirectoryName(_newExecutable));
			// The worker runs from _app, so it and its zip library are copied there from the test
			// output folder.
			foreach (string file in new[] { "School.Updater.Worker.exe", "DotNetZip.dll" })
			{
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_app, file));
			}

			File.WriteAllText(Path.Combine(_app, "School.exe"), "old");
			File.WriteAllText(Path.Combine(_app, "lib.txt"), "old");
			File.WriteAllText(_newExecutable, NewExecutable);
			// Without the execute bit, the relaunch of the moved School.exe could not run the
			// script.
			Process.Start("chmod", "+x \"" + _newExecutable + "\"").WaitForExit();
			using (var zip = new ZipFile())
			{
				zip.AddEntry("lib.txt", "new");
				zip.AddEntry("sub/a.txt", "sub");
				// Both ".." entries point outside the extraction folder, and the first test
				// asserts that neither is written to _root or _app.
				zip.AddEntry("../outside.txt", "outside");
				zip.AddEntry("../app2/x.txt", "sibling");
				zip.Save(_archive);
			}
		}

		public void Dispose()
		{
			Directory.Delete(_root, true);
		}

		private void Run(string store, params string[] args)
		{
			string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
			// Each argument is wrapped in double quotes, so (a, b, "/School.exe") becomes "a" "b"
			// "/School.exe".
			var startInfo = new ProcessStartInfo("mono", "School.Updater.Worker.exe \"" + string.Join("\" \"", args) + "\"")
			{
				UseShellExecute = false,
				WorkingDirectory = _app
			};
			// The stubs are placed first on PATH, so they are found before any system command of
			// the same name.
			startInfo.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
			startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = store;
			startInfo.EnvironmentVariables["FIREWALL_RULES"] = Path.Combine(_root, "rules.txt");
			// This waits only for the worker, and the relaunched program may finish later, which
			// is why the first test polls.
			Process.Start(startInfo).WaitForExit();
		}

		private string Read(params string[] path)
		{
			return File.ReadAllText(Path.Combine(_app, Path.Combine(path)));
		}

		[Fact]
		public void UpdatesFilesPortAndFirewallThenRelaunches()
		{
			Registry.LocalMachine.CreateSubKey(InstanceKey).Close();

			Run(Store, _archive, _newExecutable, "/School.exe");

			Assert.Equal(NewExecutable, Read("School.exe"));
			Assert.False(File.Exists(_newExecutable));
			Assert.Equal("new", Read("lib.txt"));
			Assert.Equal("sub", Read("sub", "a.txt"));
			foreach (string folder in new[] { _root, _app })
			{
				Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
				Assert.False(File.Exists(Path.Combine(folder, "app2", "x.txt")));
			}

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InstanceKey))
			{
				Assert.Equal("2020", key.GetValue("TcpPort"));
			}

			Assert.Equal(new[] { "netsh advfirewall firewall add rule name=School dir=in action=allow protocol=TCP localport=2020" }, File.ReadAllLines(Path.Combine(_root, "rules.txt")));
			string relaunched = Path.Combine(_app, "relaunched.txt");
			// Polls at most 50 times at 100 ms intervals, which gives the relaunch about 5 seconds
			// to appear.
			for (int i = 0; i < 50 && !File.Exists(relaunched); i++)
			{
				System.Threading.Thread.Sleep(100);
			}

			Assert.True(File.Exists(relaunched));
		}

		[Fact]
		public void StopsWhenTheNewExecutableCannotBeMoved()
		{
			Registry.LocalMachine.CreateSubKey(InstanceKey).Close();

			// The "missing" folder is never created, so the move fails and the archive and
			// firewall steps must not run.
			Run(Store, _archive, Path.Combine(_root, "missing", "School.exe"), "/School.exe");

			Assert.Equal("old", Read("lib.txt"));
			Assert.False(File.Exists(Path.Combine(_root, "rules.txt")));
		}

		[Fact]
		public void TouchesNothingWithTwoArguments()
		{
			Run(Store, _archive, _newExecutable);

			Assert.Equal("old", Read("School.exe"));
			Assert.True(File.Exists(_newExecutable));
			Assert.Equal("old", Read("lib.txt"));
			Assert.False(Directory.Exists(Path.Combine(_app, "sub")));
		}

		[Fact]
		public void StopsAfterTheFilesWithoutTheInstanceKey()
		{
			// This store path is never created, so the instance key is absent: the files are still
			// replaced, but no rule is written and nothing is relaunched.
			Run(Path.Combine(_root, "empty store"), _archive, _newExecutable, "/School.exe");

			Assert.Equal(NewExecutable, Read("School.exe"));
			Assert.Equal("new", Read("lib.txt"));
			Assert.False(File.Exists(Path.Combine(_root, "rules.txt")));
			Assert.False(File.Exists(Path.Combine(_app, "relaunched.txt")));
		}
	}
}
