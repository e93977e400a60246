/*
 * The start of the setup program. Product.Load runs first, then one Engine serves the run. With
 * --silent, the registry's QuietUninstallString, the installed copy is removed with no window and
 * the exit code tells whether it worked; otherwise the setup window opens. The quiet path touches no
 * WPF type, so it runs where WPF is not present.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Versus.Setup
{
    internal static class Program
    {
        [STAThread]
        internal static int Main(string[] args)
        {
            var product = Product.Load();
            var engine = new Engine(product);
            if (args.Contains("--silent", StringComparer.OrdinalIgnoreCase))
                return Silent(product, engine);
            return ShowWindow(product, engine);
        }

        /// <summary>
        /// The folder to uninstall: the one the uninstall key names or, when there is none, the
        /// folder this uninstaller runs from.
        /// </summary>
        internal static string UninstallDir(Product product)
        {
            return product.InstalledDir() ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        // Returns 0 when the copy was removed and 1 when Uninstall raised; user data stays.
        static int Silent(Product product, Engine engine)
        {
            try
            {
                engine.Uninstall(UninstallDir(product), false, (fraction, label) => { });
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        // Kept apart and never inlined, so WPF loads only when the window opens.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int ShowWindow(Product product, Engine engine)
        {
            return new System.Windows.Application().Run(new SetupWindow(product, engine));
        }
    }
}
