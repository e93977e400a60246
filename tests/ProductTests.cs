/*
 * The shipped setup.ini as Product.Load reads it, the rules that rest on its values, and the
 * installed copy that Product reads back from the uninstall key.
 */
using Microsoft.Win32;
using Xunit;

// Every test here shares the product's registry keys, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Versus.Setup.Tests
{
    public class ProductTests
    {
        [Fact]
        public void LoadReadsTheShippedSettings()
        {
            var product = Product.Load();
            Assert.Equal("Sample App", product.Name);
            Assert.Equal("1.0.0", product.Version);
            Assert.Equal("SampleApp.exe", product.MainExe);
            Assert.Equal("Uninstall Sample App.exe", product.UninstallerName);
            Assert.Equal(new[] { @"Software\SampleApp\Session", @"Software\Microsoft\Windows\CurrentVersion\Run>Sample App" }, product.List("Cleanup"));
            Assert.Equal("", product["Service"]);
        }

        [Fact]
        public void ScopeChoosesTheRootAndAllowsTheRestorePoint()
        {
            var product = Product.Load();
            product.Values["RestorePoint"] = "1";
            Assert.False(product.Machine);
            Assert.Same(Registry.CurrentUser, product.Root);
            Assert.False(product.RestorePoint);

            product.Values["Scope"] = "MACHINE";
            Assert.True(product.Machine);
            Assert.Same(Registry.LocalMachine, product.Root);
            Assert.True(product.RestorePoint);
            product.Values["RestorePoint"] = "yes";
            Assert.False(product.RestorePoint);
        }

        [Fact]
        public void ListDropsEmptyItemsAndMissingKeysAreEmpty()
        {
            var product = Product.Load();
            product.Values["Items"] = " a; ;b;";
            Assert.Equal(new[] { "a", "b" }, product.List("Items"));
            Assert.Equal("", product["Missing"]);
            Assert.Empty(product.List("Missing"));
        }

        [Fact]
        public void InstalledCopyIsReadBackFromTheUninstallKey()
        {
            var product = Product.Load();
            try
            {
                Assert.Null(product.InstalledDir());
                using (var key = product.Root.CreateSubKey(product.UninstallKey))
                {
                    key.SetValue("InstallLocation", @"C:\Apps\Sample App");
                    key.SetValue("DisplayVersion", "0.9.0");
                }
                Assert.Equal(@"C:\Apps\Sample App", product.InstalledDir());
                Assert.Equal("0.9.0", product.InstalledVersion());

                using (var key = product.Root.CreateSubKey(product.UninstallKey))
                    key.SetValue("InstallLocation", "");
                Assert.Null(product.InstalledDir());
            }
            finally
            {
                product.Root.DeleteSubKeyTree(product.UninstallKey, false);
            }
        }
    }
}
