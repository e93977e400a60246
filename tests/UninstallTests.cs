/*
 * Removal of a copy whose folder is already gone: through Engine.Uninstall as the window calls it,
 * and through Main's quiet --silent path. Both use the shipped setup.ini's Cleanup, UserData and
 * UserKeys, and remove what the tests create.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Versus.Setup.Tests
{
    public class UninstallTests
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static string GoneFolder()
        {
            return Path.Combine(Path.GetTempPath(), "versus-gone-" + Guid.NewGuid().ToString("N"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesKeysAndLeavesUserDataUnlessPurged(bool purge)
        {
            var product = Product.Load();
            // UserData is under %APPDATA%, which Linux does not set.
            Environment.SetEnvironmentVariable("APPDATA", Path.GetTempPath());
            var data = Environment.ExpandEnvironmentVariables(product.List("UserData").Single());
            using (var key = product.Root.CreateSubKey(product.UninstallKey))
                key.SetValue("InstallLocation", GoneFolder());
            Registry.CurrentUser.CreateSubKey(@"Software\SampleApp\Session").Dispose();
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue("Sample App", "SampleApp.exe");
                run.SetValue("Other App", "other.exe");
            }
            Directory.CreateDirectory(data);
            try
            {
                new Engine(product).Uninstall(product.InstalledDir(), purge, (fraction, label) => { });

                Assert.Null(product.Root.OpenSubKey(product.UninstallKey));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\SampleApp\Session"));
                using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    Assert.Null(run.GetValue("Sample App"));
                    Assert.Equal("other.exe", run.GetValue("Other App"));
                }
                using (var keys = Registry.CurrentUser.OpenSubKey(@"Software\SampleApp"))
                    Assert.Equal(!purge, keys != null);
                Assert.Equal(!purge, Directory.Exists(data));
            }
            finally
            {
                product.Root.DeleteSubKeyTree(product.UninstallKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\SampleApp", false);
                using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                    run.DeleteValue("Other App", false);
                if (Directory.Exists(data))
                    Directory.Delete(data, true);
            }
        }

        [Fact]
        public void SilentMainRemovesTheKeyOfAGoneCopy()
        {
            var product = Product.Load();
            using (var key = product.Root.CreateSubKey(product.UninstallKey))
                key.SetValue("InstallLocation", GoneFolder());
            try
            {
                Assert.Equal(0, Program.Main(new[] { "--silent" }));
                Assert.Null(product.Root.OpenSubKey(product.UninstallKey));
            }
            finally
            {
                product.Root.DeleteSubKeyTree(product.UninstallKey, false);
            }
        }
    }
}
