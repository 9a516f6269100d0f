/*
 * Runs as an installer custom action: it unpacks driver archives embedded in the assembly into a
 * folder under the common application data path, then installs, uninstalls or copies those drivers
 * with pnputil. Main sets the order: ParseArgs fills AppParams and the folder paths,
 * RestoreAndUnzipEmbeddedFiles rebuilds the Drivers folder under an ACL-protected parent, SetMode
 * reads REMOVE, and then one branch runs. InstallDrivers and UninstallDrivers put pnputil argument
 * lines in the shared ScriptList, and RunScript runs them one at a time while collecting their
 * standard output in ScriptOutput. Every step writes to a single log file through Log, and
 * ClearFiles deletes the Drivers folder at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ChipsetInstaller
{
    class Program
    {
        /// <summary>
        /// Holds pnputil argument lines, one process per line; callers clear and refill it before
        /// each RunScript call.
        /// </summary>
        internal static List<string> ScriptList { get; set; } = new List<string>();
        /// <summary>
        /// Collects every non-null stdout line of every pnputil run since the last Clear, in
        /// arrival order; UninstallDrivers clears it before /enum-drivers and then parses it.
        /// </summary>
        internal static List<string> ScriptOutput { get; set; } = new List<string>();
        /// <summary>
        /// Held by Log for the whole open-write-close sequence.
        /// </summary>
        static readonly object LogLock = new object();

        internal static string TempDir;
        /// <summary>
        /// Set by ParseArgs to Intel\Chipset\Drivers under the common application data folder; it
        /// stays null until ParseArgs gets that far.
        /// </summary>
        internal static string DriversDir;
        internal static InstallationMode Mode;

        /// <summary>
        /// Main and SetMode index ONLY_EXTRACT, UNINSTALL and REMOVE directly. A missing key
        /// therefore throws KeyNotFoundException, which Main's catch logs.
        /// </summary>
        internal static Dictionary<string, string> AppParams { get; set; }



        /// <summary>
        /// Returns 0 whether the work succeeded or not, so failures show only in the log.
        /// </summary>
        internal static int Main(string[] args)
        {

            try
            {
                Log("Drivers folder restored", "");
                // A false result leaves the try early, but finally still runs ClearFiles. With
                // DriversDir unset, Directory.Exists returns false and ClearFiles returns at once.
                if (!ParseArgs(args)) return 0;
                Log("Custom Action for SetupChipset started", "");
                // Needs DriversDir from ParseArgs, and it must finish before any branch below
                // reads the Drivers folder.
                RestoreAndUnzipEmbeddedFiles();
                SetMode();
                Log($"Mode:{Mode}", "");
                // ONLY_EXTRACT takes precedence over UNINSTALL. With both empty, only Install mode
                // acts, so REMOVE=ALL or REMOVE=REPAIR leaves the drivers untouched here.
                if (!string.IsNullOrEmpty(AppParams["ONLY_EXTRACT"])) {
                    CopyDrivers();
                }
                else if (!string.IsNullOrEmpty(AppParams["UNINSTALL"])) {
                    UninstallDrivers();
                }
                else if (Mode == InstallationMode.Install) {
                    InstallDrivers();
                }
                Log("Custom Action for SetupChipset ended", "");

            }
            catch (Exception ex)
            {
                Log($"Exception: {ex}", "");
            }
            finally
            {
                // Runs after success, an early return or a caught exception, so the extracted
                // Drivers folder is removed in each case.
                ClearFiles();
            }
            return 0;
        }

        /// <summary>
        /// Returns false on no arguments or on data that is empty after quote trimming; Main then
        /// does nothing more.
        /// </summary>
        internal static bool ParseArgs(string[] args)
        {
            if (args.Length == 0)
            {
                Log("No arguments provided.", "");
                return false;
            }

            // Only the first argument is parsed; the rest are only logged. TrimStart and TrimEnd
            // strip every leading and trailing quote, not just one.
            var customAction_data = args[0].TrimStart('"').TrimEnd('"');
            foreach (var arg in args) {
                Log("User data: " + arg, "");
            }
            if (string.IsNullOrEmpty(customAction_data))
            {
                Log("CustomActionData empty - check the AIP", "");
                return false;
            }
            // For example, REMOVE=ALL;UNINSTALL=;ONLY_EXTRACT=D:\out gives REMOVE "ALL", UNINSTALL
            // "" and ONLY_EXTRACT "D:\out". Empty segments such as ";;" are dropped.
            var parts = customAction_data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            AppParams = new Dictionary<string, string>();
            foreach (var part in parts)
            {
                var keyValue = part.Split(new[] { '=' }, 2); // Prevents splitting Setup key with `=`

                // A repeated key keeps its last value, and a part without '=' maps to an empty
                // string.
                AppParams[keyValue[0]] = keyValue.Length > 1 ? keyValue[1] : string.Empty;
            }
            DriversDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel", "Chipset", "Drivers");
            TempDir = Path.GetDirectoryName(DriversDir);
            Log("Get TempDir:" + TempDir + " as parent of Drivers_Dir:" + DriversDir, "");
            return true;
        }
        /// <summary>
        /// Deletes only the Drivers folder, leaving its secured parent in place. Errors are logged
        /// and not rethrown, so this cannot mask Main's result.
        /// </summary>
        internal static void ClearFiles() {
            try{
                if (!Directory.Exists(DriversDir)) {
                    return;
                }
                Log("Delete " + DriversDir, "");
                Directory.Delete(DriversDir, true);
            }
            catch(Exception ex) {
                Log($"ClearFiles exception: {ex}","");
            }
        }   

        internal enum InstallationMode { Uninstall, Install, Modify } 
        /// <summary>
        /// Matching is exact and case-sensitive. For example, "all", an empty value or any other
        /// text selects Install.
        /// </summary>
        internal static void SetMode()
        {
            // Determine the value of REMOVE
            string removeValue = AppParams["REMOVE"];
            Log("REMOVE:" + removeValue, "");
            if (removeValue == "ALL")
            {
                Mode = InstallationMode.Uninstall;
            }
            else if (removeValue == "REPAIR")
            {
                Mode = InstallationMode.Modify;
            }
            else
            {
                Mode = InstallationMode.Install;
            }
        }

        /// <summary>
        /// Every .inf at any depth under DriversDir becomes one pnputil command.
        /// </summary>
        internal static void InstallDrivers()
        {
            Log("Install procedure started.", "");
            ScriptList.Clear();
            foreach (var file in Directory.GetFiles(DriversDir, "*.inf", SearchOption.AllDirectories))
            {
                Log("Add driver: " + file, "");
                // For example, C:\ProgramData\Intel\Chipset\Drivers\x\a.inf gives /add-driver
                // "C:\ProgramData\Intel\Chipset\Drivers\x\a.inf" /install.
                ScriptList.Add($"/add-driver \"{file}\" /install");
            }
            RunScript();
            Log("Install procedure ended.", "");
        }

        internal static void UninstallDrivers()
        {
            var uninstallValue = AppParams["UNINSTALL"];

            // Only the exact, case-sensitive value "ALL" proceeds; Main calls this only when the
            // value is non-empty.
            if (!uninstallValue.Equals("ALL"))
            {
                Log("Uninstall procedure not started. Wrong value:" + uninstallValue, "");
                return;
            }
            Log("Uninstall procedure started.", "");
            // pnputil deletes a package only by its published oemN.inf name. /enum-drivers lists
            // that name just before the package's original .inf name.
            ScriptList.Clear();
            ScriptList.Add("/enum-drivers");
            ScriptOutput.Clear();
            RunScript();
            ScriptList.Clear();

            // Each local .inf is matched by file name alone against the enumerated output, so the
            // folder it sits in does not matter.
            foreach (var file in Directory.GetFiles(DriversDir, "*.inf", SearchOption.AllDirectories))
            {
                Log("Add to uninstall driver: " + file, "");
                // Reset for each local file, so a match can only pair with an oem name seen
                // earlier in the same scan.
                string publishedName = null;
                foreach (var line in ScriptOutput)
                {
                    // When a line has no ':', IndexOf returns -1 and the whole trimmed line is
                    // used.
                    string value = line.Substring(line.IndexOf(':') + 1).Trim();
                    // For example, "Published Name: oem12.inf" sets publishedName to oem12.inf,
                    // and a later "Original Name: foo.inf" for a local foo.inf adds /delete-driver
                    // "oem12.inf" /uninstall.
                    if (value.StartsWith("oem", StringComparison.OrdinalIgnoreCase) && value.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                        publishedName = value;
                    else if (publishedName != null && value.Equals(Path.GetFileName(file), StringComparison.OrdinalIgnoreCase))
                        ScriptList.Add($"/delete-driver \"{publishedName}\" /uninstall");
                }
            }
            RunScript();
            Log("Uninstall procedure ended.", "");
        }

        /// <summary>
        /// Copies only the subfolders of DriversDir, each to destination\&lt;folder name&gt;; files
        /// lying directly in DriversDir are not copied.
        /// </summary>
        internal static void CopyDrivers()
        {
            string destinationDir = AppParams["ONLY_EXTRACT"];
            Log("Copying files to " + destinationDir, "");
            foreach (string dir in Directory.GetDirectories(DriversDir))
            {
                string destinationDirForFiles = Path.Combine(destinationDir, Path.GetFileName(dir));
                DirectoryCopy(dir, destinationDirForFiles);
            }
            Log("Copy operation completed.", "");
        }
        /// <summary>
        /// Recursive copy that overwrites existing files. A missing source throws, which Main's
        /// catch logs and which ends the copy.
        /// </summary>
        internal static void DirectoryCopy(string sourceDirName, string destDirName)
        {
            var dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);

            // Subfolders are listed before the destination is created, so a destination inside the
            // source is not copied into itself.
            var dirs = dir.GetDirectories();

            Directory.CreateDirectory(destDirName);

            var files = dir.GetFiles();
            
            foreach (var file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
                Log("Copied file: " + file.FullName + " to " + temppath, "");
            }

            foreach (var subdir in dirs)
            {
                string temppath = Path.Combine(destDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, temppath);
            }
        }

        internal static void RunScript()
        {
            try
            {
                // Use Sysnative path to avoid redirection under 32-bit processes
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // A 32-bit process on 64-bit Windows sees System32 redirected to SysWOW64, and the
                // Sysnative alias reaches the real System32. For example, on such a system this
                // gives C:\Windows\Sysnative\pnputil.exe; otherwise it gives
                // C:\Windows\System32\pnputil.exe.
                string sysNativeDir = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                    ? "Sysnative"
                    : "System32";

                string pnputilPath = Path.Combine(winDir, sysNativeDir, "pnputil.exe");

                // Returns without running any command; ScriptList is left as it was.
                if (!File.Exists(pnputilPath))
                {
                    Log("pnputil.exe not found at expected path: " + pnputilPath, "");
                    return;
                }

                // Commands run one after another, each waiting for the previous process to exit.
                // Exit codes are not checked; only the output reaches the log.
                foreach (string line in ScriptList)
                {
                    Log("Run: \"" + pnputilPath + "\" " + line, "");
                    using (var process = new Process())
                    {
                        process.StartInfo.FileName = pnputilPath;
                        process.StartInfo.Arguments = line;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;

                        // Runs on a thread-pool thread, concurrently with the error handler, which
                        // is why Log takes a lock.
                        process.OutputDataReceived += (sender, e) =>
                        {
                            if (e.Data != null) Log("Output: " + e.Data,"");
                            if (e.Data != null) ScriptOutput.Add(e.Data);
                        };
                        process.ErrorDataReceived += (sender, e) =>
                        {
                            if (e.Data != null) Log("Error: " + e.Data, "");
                        };

                        process.Start();
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        // WaitForExit with no timeout also waits until both redirected streams
                        // reach end of file. All output lines are therefore in ScriptOutput before
                        // the next command starts or the caller reads the list.
                        process.WaitForExit();
                    }
                }
                Log("Finish running pnputil commands", "");
            }
            catch (Exception ex)
            {
                // An exception skips the remaining commands, and only its message, without the
                // stack trace, is logged.
                Log("Exception: " + ex.Message, "");
            }
        }
        
        /// <summary>
        /// Opens, appends and closes on every call. alternativeLogFileName replaces the whole path,
        /// not just the name. Calls in this process take turns; FileShare.None makes a writer in
        /// another process fail with IOException.
        /// </summary>
        internal static void Log(string message, string alternativeLogFileName = "")
        {
            // Define the log file path (use TEMP folder as an example)
            string logFilePath = Path.Combine(Path.GetTempPath(), "SetupChipset.log");

            // If an alternative log file name is provided, override the default log file path.
            if (!string.IsNullOrEmpty(alternativeLogFileName))
            {
                logFilePath = alternativeLogFileName;
            }

            // Check whether the log file exists.
            bool fileExists = File.Exists(logFilePath);

            // Create the file if it doesn't exist and apply security if needed. The output and error
            // handlers of RunScript log from two threads at once, so one call writes at a time.
            lock (LogLock)
            using (FileStream fs = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                // The ACL is set only when this call created the file, so an existing log keeps
                // its own ACL. Only Windows has ACLs; elsewhere the file keeps the system's rights.
                if (!fileExists && Environment.OSVersion.Platform == PlatformID.Win32NT) // Apply security only if the file was just created
                {
                    // Grants the current account full control as an explicit rule. Access rule
                    // protection is not set, so inherited rules from the folder are not removed.
                    FileSecurity fileSecurity = new FileSecurity();
                    string currentUser = WindowsIdentity.GetCurrent().Name;
                    fileSecurity.SetAccessRule(new FileSystemAccessRule(currentUser, FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(logFilePath, fileSecurity);
                }

                using (StreamWriter writer = new StreamWriter(fs)) // Pass the FileStream instance
                {
                    // DateTime.Now is formatted with the current culture, so the timestamp layout
                    // depends on the machine's regional settings.
                    writer.WriteLine($"{DateTime.Now} {message}");
                    writer.Flush(); // Ensure the data is written to the file
                }
            }
        }
        /// <summary>
        /// Builds a protected ACL that drops inherited rules and gives full control only to SYSTEM
        /// and Administrators. The rules are inheritable, so folders and files created inside later
        /// receive them too.
        /// </summary>
        internal static DirectorySecurity CreateInstallerOnlyDirectorySecurity()
        {
            DirectorySecurity security = new DirectorySecurity();

            // Disable inheritance from parent directory
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            // SYSTEM account SID
            SecurityIdentifier systemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            // BUILTIN\Administrators SID
            SecurityIdentifier adminSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

            // Grant Full Control to SYSTEM and Administrators
            security.AddAccessRule(new FileSystemAccessRule(
                systemSID,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, // Apply to all children
                PropagationFlags.None,
                AccessControlType.Allow));

            security.AddAccessRule(new FileSystemAccessRule(
                adminSID,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, // Apply to all children
                PropagationFlags.None,
                AccessControlType.Allow));

            // Explicitly set owner to Administrators
            security.SetOwner(adminSID);
            
            return security;
        }
        /// <summary>
        /// Used on the parent of DriversDir, so the Drivers folder and the extracted files created
        /// beneath it inherit the installer-only rules.
        /// </summary>
        internal static void CreateSecuredDirectory(string path)
        {
            DirectorySecurity security = CreateInstallerOnlyDirectorySecurity();
            DirectoryInfo dirInfo = Directory.CreateDirectory(path, security); // Apply ACLs at creation
            // Replaces the ACL of a folder that already existed with other rights. Only Windows
            // has ACLs to replace.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                dirInfo.SetAccessControl(security); // Ensure ACL applied even if folder exists
        }

        internal static int RestoreAndUnzipEmbeddedFiles() {
            // For example, C:\ProgramData\Intel\Chipset\Drivers has the parent
            // C:\ProgramData\Intel\Chipset; DriversDir itself is used only if no parent exists.
            string parent = Directory.GetParent(DriversDir)?.FullName ?? DriversDir;
            CreateSecuredDirectory(parent);

            // Deleting first removes files left by an earlier run before the archives are written
            // and extracted again.
            if (Directory.Exists(DriversDir))
            {
                Directory.Delete(DriversDir, true);
            }
            Directory.CreateDirectory(DriversDir);

            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = assembly.GetManifestResourceNames();

            int returnValue = 0;
            foreach (string resourceName in resourceNames)
            {
                // Keeps resources whose names start with "ChipsetInstaller." and contain ".zip"
                // anywhere; for example, ChipsetInstaller.Drivers.zip passes.
                if (!resourceName.StartsWith("ChipsetInstaller.") || !resourceName.Contains(".zip"))
                {
                    continue;
                }

                using (Stream resourceStream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (resourceStream == null)
                    {
                        continue;
                    }

                    // Replace removes every occurrence of the prefix text, not only the leading
                    // one; ChipsetInstaller.Drivers.zip becomes Drivers.zip.
                    string fileName = resourceName.Replace("ChipsetInstaller.", "");
                    string filePath = Path.Combine(DriversDir, fileName);
                    // FileMode.Create overwrites a file of the same name. The stream is closed
                    // before extraction, so the archive is complete on disk when it is read.
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        resourceStream.CopyTo(fileStream);
                        returnValue++;
                    }

                    var tmpDir = Directory.GetParent(DriversDir)?.ToString() ?? DriversDir;
                    // Extracts into the parent folder, not into DriversDir, so the entry paths
                    // inside each archive decide whether files end up under Drivers, where the
                    // other methods look.
                    ZipFile.ExtractToDirectory(filePath, tmpDir);
                    // Only the extracted contents remain.
                    File.Delete(filePath);

                }
            }

            // The count of archives written; Main does not use it.
            return returnValue;
        }
    }
}
