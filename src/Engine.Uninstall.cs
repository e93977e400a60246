/*
 * Removes an installed copy from a folder. In machine scope it stops and unregisters the service
 * when that service runs from this folder, and in per-user scope it asks for elevation to run the
 * remover. It then closes running processes and deletes the files named in the file list, the
 * shortcuts, the uninstall key and the listed HKCU entries. With purge it also deletes the saved
 * user data and keys. Nearly every step ignores its own errors so removal continues; CloseApp can
 * stop it with SetupError.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Versus.Setup
{
    internal sealed partial class Engine
    {
        // Removes the app.
        internal void Uninstall(string dir, bool purge, Action<double, string> progress)
        {
            dir = Path.GetFullPath(dir).TrimEnd('\\');
            progress(0.05, "Closing " + product.Name);

            var service = product["Service"];
            // Only a service whose executable sits directly in this folder is stopped and
            // unregistered, so a service belonging to another install is left alone.
            if (product.Machine && service.Length > 0 && product["ServiceUninstall"].Length > 0 && ServiceIn(service, dir))
            {
                StopService(service);
                RunTool(dir, product["ServiceUninstall"]);
            }
            CloseApp(dir);

            var remover = product["ServiceRemover"];
            // In per-user scope the remover runs through the shell with the runas verb and is
            // waited on for up to 60 s. Declining the elevation prompt raises Win32Exception,
            // which is ignored, and removal continues.
            if (!product.Machine && service.Length > 0 && remover.Length > 0 && ServiceServes(service, dir))
            {
                progress(0.15, "Removing the background service");
                var at = remover.IndexOf(' ');
                var exe = Path.Combine(dir, at < 0 ? remover : remover.Substring(0, at));
                var args = at < 0 ? "" : remover.Substring(at + 1);
                if (File.Exists(exe))
                {
                    try
                    {
                        var start = new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                        using (var process = Process.Start(start))
                            process.WaitForExit(60000);
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                    }
                }
            }
            progress(0.35, "Removing files");

            var installed = ReadFileList(dir);
            for (var i = 0; i < installed.Count; i++)
            {
                // The uninstaller is skipped inside the loop and deleted after it, followed by the
                // list itself. Progress updates every 20 files across 0.35 to 0.80, e.g. file 100
                // of 200 reports 0.575.
                if (!installed[i].Equals(product.UninstallerName, StringComparison.OrdinalIgnoreCase))
                    TryDelete(Path.Combine(dir, installed[i]));
                if (i % 20 == 0)
                    progress(0.35 + 0.45 * i / Math.Max(1, installed.Count), "Removing files");
            }
            TryDelete(Path.Combine(dir, product.UninstallerName));
            TryDelete(Path.Combine(dir, FileList));

            progress(0.85, "Removing shortcuts");
            TryDelete(StartMenuLink());
            TryDelete(DesktopLink());
            // Passing false means no error is raised when the key is already gone.
            product.Root.DeleteSubKeyTree(product.UninstallKey, false);

            // A Cleanup item "subkey" deletes that whole HKCU subtree, while "subkey>value"
            // deletes only the named value; errors are ignored.
            foreach (var value in product.List("Cleanup"))
            {
                var at = value.IndexOf('>');
                try
                {
                    if (at < 0)
                    {
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(value, false);
                    }
                    else
                    {
                        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(value.Substring(0, at), true))
                        {
                            if (key != null)
                                key.DeleteValue(value.Substring(at + 1), false);
                        }
                    }
                }
                catch
                {
                }
            }

            if (purge)
            {
                progress(0.92, "Removing saved settings");
                foreach (var target in product.List("UserData"))
                {
                    // {app} is replaced with the install folder before environment variables are
                    // expanded, e.g. "{app}\logs" becomes C:\App\logs. Folders are deleted
                    // recursively, and anything else is treated as a file.
                    var path = Environment.ExpandEnvironmentVariables(target.Replace("{app}", dir));
                    try
                    {
                        if (Directory.Exists(path))
                            Directory.Delete(path, true);
                        else
                            TryDelete(path);
                    }
                    catch
                    {
                    }
                }
                foreach (var key in product.List("UserKeys"))
                {
                    try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false); } catch { }
                }
            }

            // Runs last and removes only folders that are empty; a folder still holding unlisted
            // files, such as seeded files or user data kept without purge, stays.
            RemoveEmptyFolders(dir);
            progress(1, "Done");
        }

        // True when the service's folder holds a marker that names this app folder.
        static bool ServiceServes(string name, string dir)
        {
            var image = ServiceImage(name);
            if (image == null)
                return false;
            try
            {
                // The marker file app-folder.txt sits in the service executable's folder. Its
                // trimmed text is normalized without a trailing backslash and compared with dir
                // ignoring case, and any read or path error gives false.
                var marker = Path.Combine(Path.GetDirectoryName(image), "app-folder.txt");
                return File.Exists(marker) && Path.GetFullPath(File.ReadAllText(marker).Trim()).TrimEnd('\\').Equals(dir, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        static void RemoveEmptyFolders(string dir)
        {
            // Removes child folders depth-first, so nested empty folders go before their parent is
            // checked; e.g. an empty dir\a\b removes b, then a, then dir if nothing else remains.
            if (!Directory.Exists(dir))
                return;
            foreach (var sub in Directory.GetDirectories(dir))
                RemoveEmptyFolders(sub);
            try
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
            catch
            {
            }
        }
    }
}
