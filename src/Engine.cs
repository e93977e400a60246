/*
 * Installs the product from resources in the setup program. It finds and closes running copies,
 * unpacks payload.zip into the install folder and runs optional driver and WebView2 installers. It
 * then writes the uninstaller, shortcuts and uninstall registry key, and registers the service. A
 * file list in the install folder records what was installed, so the next install can delete files
 * dropped from the payload and uninstall can remove exactly those. Progress goes to a callback as
 * a fraction from 0 to 1 with a label, and failures the user must act on are raised as SetupError
 * with a message that tells them what to do.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Versus.Setup
{
    /// <summary>
    /// Install and CloseApp raise this with a message written for the user, naming the next step to
    /// take.
    /// </summary>
    internal sealed class SetupError : Exception
    {
        internal SetupError(string message) : base(message) { }
    }

    internal sealed partial class Engine
    {
        /// <summary>
        /// Relative paths of installed files, one per line, stored in the install folder itself and
        /// read back by ReadFileList on the next install, on uninstall and when removing a per-user
        /// copy.
        /// </summary>
        internal const string FileList = ".versus-install.txt";

        readonly Product product;
        /// <summary>
        /// Reset at the start of each Install and set when the driver installer exits with a
        /// restart code; Install also uses it to accept a failed service install when the service
        /// is already registered.
        /// </summary>
        internal bool RestartNeeded;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        internal Engine(Product product)
        {
            this.product = product;
        }

        /// <summary>
        /// Returns the full executable path of a process, or null when the process cannot be opened
        /// or queried; the handle is closed in every case.
        /// </summary>
        static string ImagePath(int pid)
        {
            var handle = OpenProcess(0x1000, false, pid);
            if (handle == IntPtr.Zero)
                return null;
            try
            {
                var sb = new StringBuilder(1024);
                var size = sb.Capacity;
                // size goes in as the buffer capacity and comes back as the number of characters
                // written, so ToString(0, size) drops the unused rest of the buffer.
                return QueryFullProcessImageNameW(handle, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Lists processes whose executable lies under dir or its subfolders. It leaves out this
        /// setup process, ids 4 and below, and the uninstaller in that folder. With appOnly in
        /// machine scope, the service's current executable is also left out. The caller owns and
        /// must dispose the returned processes; skipped ones are disposed here.
        /// </summary>
        internal List<Process> Running(string dir, bool appOnly = false)
        {
            var found = new List<Process>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return found;
            // The trailing backslash keeps C:\App from matching C:\AppData; root "C:\App\" matches
            // "C:\App\bin\x.exe" only.
            var root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            var self = Process.GetCurrentProcess().Id;
            var uninstaller = root + product.UninstallerName;
            var keep = appOnly && product.Machine && product["Service"].Length > 0 ? ServiceImage(product["Service"]) : null;
            foreach (var process in Process.GetProcesses())
            {
                if (process.Id == self || process.Id <= 4)
                    continue;
                var path = ImagePath(process.Id);
                if (path == null || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    process.Dispose();
                    continue;
                }
                if (path.Equals(uninstaller, StringComparison.OrdinalIgnoreCase))
                {
                    process.Dispose();
                    continue;
                }
                if (keep != null && path.Equals(keep, StringComparison.OrdinalIgnoreCase))
                {
                    process.Dispose();
                    continue;
                }
                found.Add(process);
            }
            return found;
        }

        internal void CloseApp(string dir)
        {
            // Runs up to three rounds: list the processes, kill them all, then wait up to 5 s for
            // each. Errors are ignored because a process may exit between the listing and the
            // kill. Running is called without appOnly here, so a service executable inside dir is
            // ended too. A last check raises SetupError if anything under dir still runs.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var running = Running(dir);
                if (running.Count == 0)
                    return;
                foreach (var process in running)
                {
                    try { process.Kill(); } catch { }
                }
                foreach (var process in running)
                {
                    try { process.WaitForExit(5000); } catch { }
                    process.Dispose();
                }
            }
            if (Running(dir).Count > 0)
                throw new SetupError(product.Name + " is still running. Close it from the system tray, then try again.");
        }

        // Installs the version inside the setup file over any earlier one.
        internal void Install(string dir, bool desktop, bool restorePoint, Action<double, string> progress)
        {
            // Normalizing to no trailing backslash keeps later comparisons and the dir + "\\"
            // prefix check consistent, e.g. "C:\App\" becomes "C:\App".
            dir = Path.GetFullPath(dir).TrimEnd('\\');
            RestartNeeded = false;
            progress(0, "Getting ready");

            var service = product["Service"];
            // The service is stopped through the service manager before CloseApp, which would
            // otherwise kill its process if its executable lies in dir; a stop that fails is
            // ignored here.
            if (product.Machine && service.Length > 0 && ServiceExists(service))
                StopService(service);
            CloseApp(dir);
            // In machine scope, a per-user copy in another folder is closed now but removed only
            // at the very end.
            var old = product.PerUserDir();
            if (old != null && !old.Equals(dir, StringComparison.OrdinalIgnoreCase))
                CloseApp(old);

            if (restorePoint && product.RestorePoint)
            {
                progress(0.01, "Creating a restore point");
                RestorePoint.Create("Before installing " + product.Name + " " + product.Version);
            }

            Directory.CreateDirectory(dir);
            // The previous list is read before extraction because WriteFileList overwrites it
            // later.
            var previous = ReadFileList(dir);
            var installed = new List<string>();
            long total = 0;
            using (var zip = new ZipArchive(Res.Open("payload.zip"), ZipArchiveMode.Read))
            {
                // total is the sum of uncompressed sizes and scales copying to the first 86% of
                // the progress range; Math.Max avoids dividing by zero for an empty archive. E.g.
                // 50 MB done of 100 MB reports 0.43.
                foreach (var entry in zip.Entries)
                    total += entry.Length;
                long done = 0;
                var buffer = new byte[1 << 16];
                foreach (var entry in zip.Entries)
                {
                    // Entries ending in '/' are folder entries; folders are created from the file
                    // paths instead.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                        continue;
                    var name = entry.FullName.Replace('/', '\\');
                    var target = Path.GetFullPath(Path.Combine(dir, name));
                    // An entry whose resolved path leaves dir, e.g. "..\x.dll", stops the install
                    // before anything is written for it; files extracted earlier stay in place.
                    if (!target.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase))
                        throw new SetupError("The setup file is damaged. Download it again from downloads.example.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // One 64 KB buffer is shared by all entries, which are written one at a time;
                    // done keeps counting across files.
                    WriteWithRetry(target, output =>
                    {
                        using (var input = entry.Open())
                        {
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, read);
                                done += read;
                                progress(0.86 * done / Math.Max(1, total), "Copying files");
                            }
                        }
                    });
                    installed.Add(name);
                }
            }

            // Anything the previous version put in that is not in this one anymore. The uninstaller
            // is kept, since the new one is written only after the helper installers below.
            var keep = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase) { product.UninstallerName };
            // Names compare ignoring case, so a file whose name changed only in case is kept;
            // deletions go through TryDelete, which ignores failures.
            foreach (var name in previous)
            {
                if (!keep.Contains(name))
                    TryDelete(Path.Combine(dir, name));
            }

            // Each Seed item is "relative path>text", and the file is created only if it does not
            // exist yet, so later installs never overwrite it; e.g. "conf\a.txt>x" writes "x" to
            // dir\conf\a.txt. Seed files are not added to the file list.
            foreach (var pair in product.List("Seed"))
            {
                var at = pair.IndexOf('>');
                if (at <= 0)
                    continue;
                var target = Path.Combine(dir, pair.Substring(0, at).Trim());
                if (File.Exists(target))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // UTF8Encoding(false) writes the text without a byte-order mark.
                File.WriteAllText(target, pair.Substring(at + 1).Trim(), new UTF8Encoding(false));
            }

            var driver = product["Driver"];
            // Runs only when a Driver service name is set, the resource is embedded and that
            // service is not registered yet; success is judged by the service existing afterwards,
            // not by the exit code.
            if (driver.Length > 0 && Res.Has("driver.exe") && !ServiceExists(driver))
            {
                progress(0.87, "Installing the " + product["DriverName"]);
                // A random 8-hex-digit suffix gives a fresh temporary name each run; the copy is
                // deleted in the finally block even if starting it throws.
                var exe = Path.Combine(Path.GetTempPath(), "VersusDriverSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                using (var stream = Res.Open("driver.exe"))
                using (var file = File.Create(exe))
                    stream.CopyTo(file);
                try
                {
                    var start = new ProcessStartInfo(exe, product["DriverArgs"]) { UseShellExecute = false, CreateNoWindow = true };
                    using (var process = Process.Start(start))
                    {
                        // Waits up to ten minutes; when the wait runs out, the exit code is not
                        // read and only the service check below decides.
                        if (process.WaitForExit(600000))
                        {
                            // 3010 and 1641 mean the driver installer asks for a restart.
                            if (process.ExitCode == 3010 || process.ExitCode == 1641)
                                RestartNeeded = true;
                        }
                    }
                }
                finally
                {
                    TryDelete(exe);
                }
                if (!ServiceExists(driver))
                    throw new SetupError("The " + product["DriverName"] + " could not be installed. Restart your PC, then run setup again.");
            }

            // Same pattern as the driver, but it waits without a time limit and success is judged
            // by WebViewInstalled.
            if (Res.Has("webview2.exe") && !WebViewInstalled())
            {
                progress(0.88, "Installing Microsoft Edge WebView2");
                var exe = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                using (var stream = Res.Open("webview2.exe"))
                using (var file = File.Create(exe))
                    stream.CopyTo(file);
                try
                {
                    var start = new ProcessStartInfo(exe, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
                    using (var process = Process.Start(start))
                        process.WaitForExit();
                }
                finally
                {
                    TryDelete(exe);
                }
                if (!WebViewInstalled())
                    throw new SetupError("Microsoft Edge WebView2 could not be installed. Check your internet connection, then try again.");
            }

            progress(0.93, "Adding shortcuts");
            // The uninstaller is copied and added to the list only now, so the previous list stays
            // in place if extraction or a helper installer raised an error earlier.
            var uninstaller = Path.Combine(dir, product.UninstallerName);
            using (var stream = Res.Open("uninstaller.exe"))
                WriteWithRetry(uninstaller, output => stream.CopyTo(output));
            installed.Add(product.UninstallerName);
            WriteFileList(dir, installed);

            var mainExe = Path.Combine(dir, product.MainExe);
            Shortcut.Create(StartMenuLink(), mainExe, dir, product["Aumid"], product.Name);
            var desktopLink = DesktopLink();
            // When desktop is off, a desktop shortcut left by an earlier install is deleted.
            if (desktop)
                Shortcut.Create(desktopLink, mainExe, dir, product["Aumid"], product.Name);
            else
                TryDelete(desktopLink);

            progress(0.97, "Registering " + product.Name);
            // EstimatedSize is the total of installed file sizes in KB, skipping files that cannot
            // be read; e.g. 52,428,800 bytes gives 51200, capped at int.MaxValue.
            long size = 0;
            foreach (var name in installed)
            {
                try { size += new FileInfo(Path.Combine(dir, name)).Length; } catch { }
            }
            using (var key = product.Root.CreateSubKey(product.UninstallKey))
            {
                key.SetValue("DisplayName", product.Name);
                key.SetValue("DisplayVersion", product.Version);
                key.SetValue("Publisher", product["Publisher"]);
                key.SetValue("DisplayIcon", mainExe + ",0");
                key.SetValue("InstallLocation", dir);
                // The path is quoted because the folder may contain spaces; the quiet form adds
                // --silent.
                key.SetValue("UninstallString", "\"" + uninstaller + "\"");
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" --silent");
                key.SetValue("URLInfoAbout", product["Website"]);
                key.SetValue("HelpLink", product["Help"]);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, size / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            if (product.Machine && service.Length > 0 && product["ServiceInstall"].Length > 0)
            {
                progress(0.98, "Starting the " + product["ServiceLabel"]);
                // RunTool returns a nonzero value for a missing tool, a timeout or a failure. That
                // is accepted only when a restart is pending and the service is already
                // registered.
                if (RunTool(dir, product["ServiceInstall"]) != 0 && !(RestartNeeded && ServiceExists(service)))
                    throw new SetupError("The " + product["ServiceLabel"] + " could not start. Restart your PC, then run setup again.");
            }

            // Runs last, so the old per-user copy stays intact if any earlier step raised an
            // error.
            if (old != null && !old.Equals(dir, StringComparison.OrdinalIgnoreCase))
                RemovePerUserCopy(old);

            progress(1, "Done");
        }

        // Removes the older per-user copy once the machine-wide one is in place.
        void RemovePerUserCopy(string old)
        {
            // Deletes only the files named in the old folder's list, then its uninstaller and
            // list, empty folders, the per-user shortcuts and the HKCU uninstall key, ignoring
            // errors at every step.
            foreach (var name in ReadFileList(old))
                TryDelete(Path.Combine(old, name));
            TryDelete(Path.Combine(old, product.UninstallerName));
            TryDelete(Path.Combine(old, FileList));
            RemoveEmptyFolders(old);
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), product.Name + ".lnk"));
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), product.Name + ".lnk"));
            try { Registry.CurrentUser.DeleteSubKeyTree(product.UninstallKey, false); } catch { }
        }

        static bool ServiceExists(string name)
        {
            // A service counts as present when its key under Services exists, whatever its state.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
                return key != null;
        }

        // The executable the service currently points at, path included.
        static string ServiceImage(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
            {
                if (key == null)
                    return null;
                // Takes the executable part of ImagePath: "\"C:\P\svc.exe\" -k" gives
                // C:\P\svc.exe, and unquoted "C:\P\svc.exe -k" gives the text before the first
                // space. An unclosed quote makes IndexOf return -1, so Max yields an empty string
                // and null is returned.
                var image = ((key.GetValue("ImagePath") as string) ?? "").Trim();
                if (image.StartsWith("\""))
                    image = image.Substring(1, Math.Max(0, image.IndexOf('"', 1) - 1));
                else if (image.Contains(" "))
                    image = image.Substring(0, image.IndexOf(' '));
                return image.Length == 0 ? null : image;
            }
        }

        // True when the service runs out of this folder.
        static bool ServiceIn(string name, string dir)
        {
            var image = ServiceImage(name);
            try
            {
                // The executable's folder must equal dir exactly, so a service in a subfolder does
                // not count; an invalid path gives false.
                return image != null && Path.GetDirectoryName(Path.GetFullPath(image)).Equals(dir, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every error is ignored, including a missing service or one still running after 20 s;
        /// callers go on either way.
        /// </summary>
        static void StopService(string name)
        {
            try
            {
                using (var service = new ServiceController(name))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                        service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                }
            }
            catch
            {
            }
        }

        static int RunTool(string dir, string command)
        {
            // command is "relative exe args", split at the first space, so the exe name cannot
            // contain spaces; "svc.exe install --auto" runs dir\svc.exe with "install --auto". It
            // returns -1 when the exe is missing, or after two minutes, when the process is
            // killed.
            var at = command.IndexOf(' ');
            var exe = Path.Combine(dir, at < 0 ? command : command.Substring(0, at));
            var args = at < 0 ? "" : command.Substring(at + 1);
            if (!File.Exists(exe))
                return -1;
            var start = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir };
            using (var process = Process.Start(start))
            {
                if (process.WaitForExit(120000))
                    return process.ExitCode;
                try { process.Kill(); } catch { }
                return -1;
            }
        }

        static void WriteWithRetry(string path, Action<Stream> write)
        {
            // Makes up to 21 attempts, 250 ms apart (about 5 s), while the target is locked or not
            // writable. The attribute reset lets a read-only file be overwritten, and
            // FileMode.Create truncates the file, so each retry calls write again from the start.
            // After the last attempt an IOException becomes SetupError, while
            // UnauthorizedAccessException propagates unchanged.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                        File.SetAttributes(path, FileAttributes.Normal);
                    using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                        write(stream);
                    return;
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(250);
                }
                catch (UnauthorizedAccessException) when (attempt < 20)
                {
                    Thread.Sleep(250);
                }
                catch (IOException)
                {
                    throw new SetupError("Setup could not replace " + Path.GetFileName(path) + ". Restart your PC, then run setup again.");
                }
            }
        }

        static bool WebViewInstalled()
        {
            // A zeroed version number does not count as installed.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                // Both registry paths are checked under both hives, and the first non-empty,
                // non-zero pv value counts as installed.
                foreach (var path in new[]
                {
                    @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                    @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
                })
                {
                    using (var key = hive.OpenSubKey(path))
                    {
                        var version = key == null ? null : key.GetValue("pv") as string;
                        if (!string.IsNullOrEmpty(version) && version != "0.0.0.0")
                            return true;
                    }
                }
            }
            return false;
        }

        string StartMenuLink()
        {
            // Machine scope uses the all-users Programs folder; the link is named after the
            // product, so uninstall finds it by the same rule.
            var folder = Environment.GetFolderPath(product.Machine ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs);
            return Path.Combine(folder, product.Name + ".lnk");
        }

        string DesktopLink()
        {
            var folder = Environment.GetFolderPath(product.Machine ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory);
            return Path.Combine(folder, product.Name + ".lnk");
        }

        static List<string> ReadFileList(string dir)
        {
            var list = Path.Combine(dir, FileList);
            if (!File.Exists(list))
                return new List<string>();
            // Blank lines are ignored, and rooted paths and any line containing ".." are dropped,
            // so every kept entry is combined under the folder passed in.
            return File.ReadAllLines(list).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.Contains("..") && !Path.IsPathRooted(l)).ToList();
        }

        static void WriteFileList(string dir, List<string> files)
        {
            File.WriteAllLines(Path.Combine(dir, FileList), files, new UTF8Encoding(false));
        }

        /// <summary>
        /// Handles files only, clearing read-only first; a missing path or any error is ignored.
        /// </summary>
        static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
