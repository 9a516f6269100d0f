/*
 * Runs Program the way an installer would, through Main and through its static helpers, then
 * checks the text each call appended to SetupChipset.log in the temp folder. LogOf notes the log's
 * length before a call and reads only what follows, so one growing log serves every test. The
 * tests that call helpers directly set Program's static AppParams or ScriptList first, because
 * those fields keep whatever an earlier call left in them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ChipsetInstaller.Tests {
	/// <summary>
	/// Calls Program as Windows Installer does, from stubs/ so that System32/pnputil.exe is the
	/// stand-in, and reads what each call added to SetupChipset.log. One class: the program's
	/// state is static and the log is opened with FileShare.None, so nothing runs in parallel.
	/// </summary>
	public class ProgramTests
	{
		/// <summary>
		/// Relative paths expected under Program.DriversDir. The install test checks that each one
		/// is added, and the uninstall test expects one deletion per entry.
		/// </summary>
		static readonly string[] PlaceholderInfs = { "ChipsetSystem/ChipsetSystem.inf", "ChipsetSerialIo/x64/ChipsetSerialIo.inf" };

		public ProgramTests()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Walks up from the output folder to the first folder that holds
			// stubs/System32/pnputil.exe. If no such folder exists, dir becomes null and the loop
			// throws.
			while (!File.Exists(Path.Combine(dir.FullName, "stubs", "System32", "pnputil.exe")))
				dir = dir.Parent;
			// xUnit creates a new instance for each test, so this runs before every test. It also
			// undoes the temp-folder change made by RunScriptWithoutPnputilLogsNotFound.
			Directory.SetCurrentDirectory(Path.Combine(dir.FullName, "stubs"));
		}

		static string LogOf(Action action)
		{
			string logFilePath = Path.Combine(Path.GetTempPath(), "SetupChipset.log");
			// Offset of the first new byte. For example, if the log is 1200 bytes before the call,
			// reading starts at 1200. A missing log starts at 0, but the call must create it or
			// the reader below throws.
			long start = File.Exists(logFilePath) ? new FileInfo(logFilePath).Length : 0;
			action();
			using (var reader = new StreamReader(logFilePath))
			{
				reader.BaseStream.Seek(start, SeekOrigin.Begin);
				return reader.ReadToEnd();
			}
		}

		static string RunMain(params string[] args)
		{
			// Main is expected to return 0 even for bad input, so failures show up only as log
			// text.
			return LogOf(() => Assert.Equal(0, Program.Main(args)));
		}

		[Fact]
		public void InstallAddsEachDriverAndDeletesDriversFolder()
		{
			string log = RunMain("ONLY_EXTRACT=;UNINSTALL=;REMOVE=");

			foreach (string inf in PlaceholderInfs)
			{
				string file = Path.Combine(Program.DriversDir, inf);
				Assert.Contains($"/add-driver \"{file}\" /install", log);
				Assert.Contains("Output: Added driver package: " + file, log);
			}
			Assert.DoesNotContain("Exception", log);
			Assert.False(Directory.Exists(Program.DriversDir));
		}

		[Fact]
		public void UninstallDeletesEachDriverOnlyForExactAll()
		{
			// Installs first so the uninstall has published packages to remove.
			RunMain("ONLY_EXTRACT=;UNINSTALL=;REMOVE=");
			string log = RunMain("ONLY_EXTRACT=;UNINSTALL=ALL;REMOVE=");
			// pnputil deletes by published name only, so each deletion is of an oemN.inf.
			Assert.Equal(PlaceholderInfs.Length, Regex.Matches(log, @"Output: Deleted driver package: oem\d+\.inf").Count);
			Assert.DoesNotContain("Error:", log);

			// Lower-case all is not the exact value, so nothing is run.
			log = RunMain("ONLY_EXTRACT=;UNINSTALL=all;REMOVE=");
			Assert.Contains("Uninstall procedure not started. Wrong value:all", log);
			Assert.DoesNotContain("Run:", log);
		}

		[Fact]
		public void OnlyExtractCopiesBothPackageFolders()
		{
			// A random name makes sure the destination does not exist before the call.
			string destination = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

			string log = RunMain($"ONLY_EXTRACT={destination};UNINSTALL=;REMOVE=");

			foreach (string inf in PlaceholderInfs)
				Assert.True(File.Exists(Path.Combine(destination, inf)), inf + " not copied:\n" + log);
			Assert.DoesNotContain("Run:", log);
			Assert.False(Directory.Exists(Program.DriversDir));
			Directory.Delete(destination, true);
		}

		[Theory]
		[InlineData("ALL", "Mode:Uninstall")]
		[InlineData("REPAIR", "Mode:Modify")]
		public void InstallerRemoveAndRepairRunNoPnputil(string remove, string mode)
		{
			string log = RunMain("ONLY_EXTRACT=;UNINSTALL=;REMOVE=" + remove);

			Assert.Contains(mode, log);
			Assert.Contains("Custom Action for SetupChipset ended", log);
			Assert.DoesNotContain("Run:", log);
			Assert.False(Directory.Exists(Program.DriversDir));
		}

		[Fact]
		public void BadInputIsLoggedAndCleanedUp()
		{
			Assert.Contains("No arguments provided.", RunMain());
			Assert.Contains("CustomActionData empty", RunMain("\"\""));

			// With UNINSTALL missing, a lookup throws KeyNotFoundException. The log shows the
			// drivers folder is still deleted afterwards.
			string log = RunMain("ONLY_EXTRACT=;REMOVE=");
			Assert.Contains("Exception: System.Collections.Generic.KeyNotFoundException", log);
			Assert.Contains("Delete " + Program.DriversDir, log);
			Assert.False(Directory.Exists(Program.DriversDir));
		}

		[Fact]
		public void ParseArgsStripsQuotesKeepsEqualsAndLastDuplicate()
		{
			// Expects the surrounding quotes to be stripped, each value to keep everything after
			// the first equals sign, a repeated key to keep its last value, and a bare key to get
			// an empty string.
			LogOf(() => Assert.True(Program.ParseArgs(new[] { "\"ONLY_EXTRACT=a=b;REMOVE=x;REMOVE=y;FLAG\"" })));

			Assert.Equal("a=b", Program.AppParams["ONLY_EXTRACT"]);
			Assert.Equal("y", Program.AppParams["REMOVE"]);
			Assert.Equal("", Program.AppParams["FLAG"]);
			Assert.Equal(3, Program.AppParams.Count);
		}

		[Fact]
		public void SetModeIsCaseSensitive()
		{
			// ALL and REPAIR themselves are covered through Main by the remove and repair test.
			foreach (string remove in new[] { "all", "Repair" })
			{
				// Replaces the whole dictionary, so REMOVE is the only key present.
				Program.AppParams = new Dictionary<string, string> { { "REMOVE", remove } };
				LogOf(Program.SetMode);
				Assert.Equal(Program.InstallationMode.Install, Program.Mode);
			}
		}

		[Fact]
		public void RunScriptWithoutPnputilLogsNotFound()
		{
			// Leaves the stubs folder, so System32/pnputil.exe no longer sits under the working
			// directory.
			Directory.SetCurrentDirectory(Path.GetTempPath());
			Program.ScriptList = new List<string> { "/add-driver \"x.inf\" /install" };

			string log = LogOf(Program.RunScript);

			Assert.Contains("pnputil.exe not found at expected path", log);
			Assert.DoesNotContain("Run:", log);
		}
	}
}
