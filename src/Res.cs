/*
 * Reads resources embedded in the setup program's own assembly by manifest name. It provides raw
 * streams, an existence check, frozen WPF images, and font files unpacked into a temporary folder.
 * Image finishes decoding before its stream is closed, so the bitmap does not depend on the stream
 * afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Linq;

namespace Versus.Setup
{
    internal static class Res
    {
        internal static Stream Open(string name)
        {
            // GetManifestResourceStream returns null when no resource has this name, so callers
            // that open a required resource depend on it being embedded.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }

        internal static bool Has(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceInfo(name) != null;
        }

        internal static BitmapImage Image(string name)
        {
            var image = new BitmapImage();
            using (var stream = Open(name))
            {
                image.BeginInit();
                // OnLoad makes EndInit read the whole stream, so disposing the stream right after
                // is allowed; Freeze then lets the image be used from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        // The embedded fonts are copied into a temporary folder so they can be read from files.
        internal static string FontFolder()
        {
            var names = Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(n => n.StartsWith("font.", StringComparison.Ordinal)).ToArray();
            // The folder name holds the first 12 hex digits of the module version id, so each
            // build gets its own folder and repeated runs of the same build reuse it.
            var folder = Path.Combine(Path.GetTempPath(), "versus-setup-fonts-" + Assembly.GetExecutingAssembly().ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12));
            Directory.CreateDirectory(folder);
            foreach (var name in names)
            {
                var target = Path.Combine(folder, name.Substring("font.".Length));
                // Files already present are kept, so a second run of the same build copies
                // nothing; the "font." prefix is stripped, e.g. "font.Body.ttf" becomes Body.ttf.
                if (File.Exists(target))
                    continue;
                using (var stream = Open(name))
                using (var file = File.Create(target))
                    stream.CopyTo(file);
            }
            return folder;
        }
    }
}
