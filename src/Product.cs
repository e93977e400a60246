/*
 * Reads the product's settings from the embedded setup.ini into a key/value table and derives
 * install paths, registry locations and scope from them. Load must run first, because every other
 * member reads Values through the indexer. The indexer returns an empty string for a missing key,
 * so callers test Length rather than null. Machine scope selects HKLM and all-users locations, and
 * per-user scope selects HKCU. The installed folder and version are read back from the uninstall
 * key that Engine.Install writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Versus.Setup
{
    internal sealed class Product
    {
        /// <summary>
        /// Keys compare ignoring case, so "name" and "Name" are the same setting; when a key
        /// appears twice, Load keeps the later line.
        /// </summary>
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal string this[string key]
        {
            // A missing key yields "" rather than null, so derived properties still return a
            // string, e.g. UninstallerName becomes "Uninstall .exe" when Name is absent.
            get { string value; return Values.TryGetValue(key, out value) ? value : ""; }
        }

        internal string Name
        {
            get { return this["Name"]; }
        }

        internal string Id
        {
            get { return this["Id"]; }
        }

        internal string Version
        {
            get { return this["Version"]; }
        }

        internal string MainExe
        {
            get { return this["MainExe"]; }
        }

        internal string UninstallerName
        {
            get { return "Uninstall " + Name + ".exe"; }
        }

        internal string UninstallKey
        {
            get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Id; }
        }

        internal string DefaultDir
        {
            // Environment variables in InstallDir such as %ProgramFiles% are expanded; unknown
            // variables are left as written.
            get { return Environment.ExpandEnvironmentVariables(this["InstallDir"]); }
        }

        internal bool Machine
        {
            // Any Scope other than "machine" in any letter case, including an empty one, means a
            // per-user install.
            get { return this["Scope"].Equals("machine", StringComparison.OrdinalIgnoreCase); }
        }

        internal RegistryKey Root
        {
            get { return Machine ? Registry.LocalMachine : Registry.CurrentUser; }
        }

        internal bool RestorePoint
        {
            // A restore point is offered only for machine scope, and only when the setting is
            // exactly "1".
            get { return Machine && this["RestorePoint"] == "1"; }
        }

        internal static Product Load()
        {
            var product = new Product();
            using (var stream = Res.Open("setup.ini"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Blank lines and lines starting with '#' are skipped after trimming.
                    if (line.Length == 0 || line[0] == '#')
                        continue;
                    var at = line.IndexOf('=');
                    // A line with no '=' or one that starts with '=' has no key and is skipped;
                    // only the first '=' splits, so "Args=a=b" gives key Args and value "a=b".
                    if (at <= 0)
                        continue;
                    product.Values[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
            return product;
        }

        internal string InstalledDir()
        {
            using (var key = Root.OpenSubKey(UninstallKey))
            {
                var dir = key == null ? null : key.GetValue("InstallLocation") as string;
                // An empty InstallLocation counts the same as no install and gives null.
                return string.IsNullOrEmpty(dir) ? null : dir;
            }
        }

        internal string InstalledVersion()
        {
            using (var key = Root.OpenSubKey(UninstallKey))
                return key == null ? null : key.GetValue("DisplayVersion") as string;
        }

        // An older copy installed just for its user: the one this installer replaces when it runs as administrator.
        internal string PerUserDir()
        {
            // Per-user scope returns null. Otherwise the same uninstall key is read from HKCU and
            // its path is normalized without a trailing backslash, so Install can compare it with
            // the new folder.
            if (!Machine)
                return null;
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                var dir = key == null ? null : key.GetValue("InstallLocation") as string;
                return string.IsNullOrEmpty(dir) ? null : Path.GetFullPath(dir).TrimEnd('\\');
            }
        }

        internal IEnumerable<string> List(string key)
        {
            // Splits a ';'-separated setting and drops empty items, e.g. "a; ;b" yields "a" and
            // "b"; a missing key yields nothing.
            return this[key].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim())
                            .Where(s => s.Length > 0);
        }
    }
}
