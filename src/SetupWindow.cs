/*
 * The setup window. Its content is Layout.Xaml, parsed at run time, and it supplies the Sans, Mono,
 * Accent and OnAccent resources that the layout leaves to it. Every named element is looked up and
 * joined to Product and Engine. The program is in install mode when it carries payload.zip, and in
 * uninstall mode when it is the uninstaller, built without it. Install and Uninstall run on a worker
 * thread whose progress calls are marshalled back to the window; pages change by Visibility.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Versus.Setup
{
    internal sealed class SetupWindow : Window
    {
        readonly Product product;
        readonly Engine engine;
        readonly FrameworkElement root;
        readonly bool installing = Res.Has("payload.zip");
        string dir;
        // Runs the last install or uninstall again, for the Failed page's retry.
        Action retry;

        internal SetupWindow(Product product, Engine engine)
        {
            this.product = product;
            this.engine = engine;
            Width = 640;
            Height = 440;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Title = product.Name;
            Icon = Res.Image("icon.png");
            var fonts = Res.FontFolder();
            Resources["Sans"] = Family(fonts, "Sans", "Segoe UI");
            Resources["Mono"] = Family(fonts, "Mono", "Consolas");
            Resources["Accent"] = new SolidColorBrush(Color.FromRgb(0xF2, 0xB9, 0x3B));
            Resources["OnAccent"] = new SolidColorBrush(Color.FromRgb(0x11, 0x12, 0x14));
            root = (FrameworkElement)XamlReader.Parse(Layout.Xaml);
            Content = root;

            Find<Image>("Icon").Source = Icon;
            Find<Image>("Art").Source = Res.Image("art.png");
            Find<TextBlock>("ProductName").Text = product.Name;
            Find<TextBlock>("Subtitle").Text = product["Subtitle"];
            Find<UIElement>("TitleBar").MouseLeftButtonDown += (sender, e) => DragMove();
            Click("MinButton", () => WindowState = WindowState.Minimized);
            Click("CloseButton", Close);

            Click("LaunchButton", () =>
            {
                Process.Start(new ProcessStartInfo(Path.Combine(dir, product.MainExe)) { WorkingDirectory = dir });
                Close();
            });
            Click("DoneCloseButton", Close);
            Click("RetryButton", () => retry());
            Click("FailedCloseButton", Close);

            if (installing)
            {
                dir = product.InstalledDir() ?? product.DefaultDir;
                JoinWelcome();
            }
            else
            {
                dir = Program.UninstallDir(product);
                JoinConfirm();
            }
        }

        void JoinWelcome()
        {
            Click("TermsLink", () => Process.Start(product["Terms"]));
            Click("PrivacyLink", () => Process.Start(product["Privacy"]));
            var running = engine.Running(dir, appOnly: true);
            if (running.Count > 0)
            {
                var text = Find<TextBlock>("RunningText");
                text.Text = product.Name + " is open. Setup will close it before installing.";
                text.Visibility = Visibility.Visible;
            }
            foreach (var process in running)
                process.Dispose();

            // The options cover the art; Back sits where the link was and brings the art back.
            var options = Find<UIElement>("OptionsPanel");
            var link = Find<UIElement>("OptionsLink");
            var back = Find<UIElement>("BackButton");
            void ShowOptions(bool open)
            {
                options.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                link.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
                back.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            }
            Click("OptionsLink", () => ShowOptions(true));
            Click("BackButton", () => ShowOptions(false));

            var installed = product.InstalledVersion();
            Find<TextBlock>("Version").Text = "Version " + product.Version + (installed == null ? "" : " (installed: " + installed + ")");
            var dirText = Find<TextBlock>("DirText");
            dirText.Text = dir;
            Click("ChangeButton", () =>
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = dir })
                {
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        dirText.Text = dir = dialog.SelectedPath;
                }
            });
            var desktop = Find<CheckBox>("DesktopCheck");
            var restore = Find<CheckBox>("RestoreCheck");
            Find<UIElement>("SafetyGroup").Visibility = product.RestorePoint ? Visibility.Visible : Visibility.Collapsed;

            Click("InstallButton", () =>
            {
                // The choices are read here, on the window's thread, and kept for a retry.
                var target = dir;
                var withDesktop = desktop.IsChecked == true;
                var withRestore = restore.IsChecked == true;
                Run("Installing " + product.Name, progress => engine.Install(target, withDesktop, withRestore, progress));
            });
            Click("QuitButton", Close);
        }

        void JoinConfirm()
        {
            Find<TextBlock>("ConfirmTitle").Text = "Uninstall " + product.Name + "?";
            Find<TextBlock>("ConfirmText").Text = product.Name + " will be removed from " + dir + ".";
            var purge = Find<CheckBox>("PurgeCheck");
            Click("UninstallButton", () =>
            {
                var withPurge = purge.IsChecked == true;
                Run("Uninstalling " + product.Name, progress => engine.Uninstall(dir, withPurge, progress));
            });
            Click("CancelButton", Close);
            ShowPage("Confirm");
        }

        void Run(string title, Action<Action<double, string>> work)
        {
            retry = () => Run(title, work);
            Find<TextBlock>("ProgressTitle").Text = title;
            Find<UIElement>("OptionsPanel").Visibility = Visibility.Collapsed;
            Find<UIElement>("CloseButton").IsEnabled = false;
            ShowPage("Progress");

            var track = Find<FrameworkElement>("Track");
            var fill = Find<FrameworkElement>("Fill");
            var percent = Find<TextBlock>("Percent");
            var text = Find<TextBlock>("ProgressText");
            Action<double, string> progress = (fraction, label) => Dispatcher.BeginInvoke(new Action(() =>
            {
                fill.Width = track.Width * fraction;
                percent.Text = (int)(fraction * 100) + "%";
                text.Text = label;
            }));
            // The shell link is a COM object, so the worker runs in a single-threaded apartment.
            var thread = new Thread(() =>
            {
                Exception error = null;
                try
                {
                    work(progress);
                }
                catch (Exception e)
                {
                    error = e;
                }
                Dispatcher.BeginInvoke(new Action(() => Finish(error)));
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        void Finish(Exception error)
        {
            Find<UIElement>("CloseButton").IsEnabled = true;
            if (error != null)
            {
                // A SetupError's message is written for the user and names the next step.
                Find<TextBlock>("FailedTitle").Text = product.Name + (installing ? " could not be installed" : " could not be removed");
                Find<TextBlock>("FailedText").Text = error.Message;
                ShowPage("Failed");
                return;
            }
            Find<TextBlock>("DoneTitle").Text = product.Name + (installing ? " is installed" : " is removed");
            Find<TextBlock>("DoneText").Text = engine.RestartNeeded ? "Restart your PC to finish setting it up."
                : installing ? "Open it now, or later from the Start menu." : "It was removed from " + dir + ".";
            Find<UIElement>("LaunchButton").Visibility = installing ? Visibility.Visible : Visibility.Collapsed;
            ShowPage("Done");
        }

        void ShowPage(string page)
        {
            foreach (var name in new[] { "Welcome", "Confirm", "Progress", "Done", "Failed" })
                Find<UIElement>(name).Visibility = name == page ? Visibility.Visible : Visibility.Collapsed;
        }

        T Find<T>(string name) where T : class
        {
            return (T)root.FindName(name);
        }

        void Click(string name, Action action)
        {
            Find<Button>(name).Click += (sender, e) => action();
        }

        // A font embedded as font.Sans.* or font.Mono.* leads its role; the system font follows, and
        // stands alone when none is embedded.
        static FontFamily Family(string folder, string role, string system)
        {
            var embedded = Directory.GetFiles(folder, role + ".*").SelectMany(file => Fonts.GetFontFamilies(file)).Select(family => "./#" + family.FamilyNames.Values.First());
            return new FontFamily(new Uri(folder + "\\"), string.Join(", ", embedded.Concat(new[] { system })));
        }
    }
}
