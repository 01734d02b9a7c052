/*
 * Starts the program. If the first argument is --apply-update, control goes to UpdateApply.
 * Otherwise it opens the WPF LauncherWindow with settings merged from the saved startup file, the
 * command-line options and the current UI culture. It also holds helpers that read embedded
 * resources and turn them into frozen bitmaps.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CalnoTra.Launcher
{
    internal static class App
    {
        internal static Version CurrentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Only the first argument is checked, so --apply-update anywhere else starts the
                // normal launcher. The update path returns before any instance object exists.
                if (args.Length > 0 && args[0] == "--apply-update")
                {
                    return UpdateApply.Run(args);
                }
                LauncherInstance instance = LauncherInstance.TryCreate(LauncherInstance.Name);
                // The finally disposes the instance only when one was created, and it also runs
                // when the window throws.
                try
                {
                    // When TryCreate returns null, the earlier instance is activated and this
                    // process exits with 0 without opening a window.
                    if (instance == null)
                    {
                        LauncherInstance.ActivatePrevious();
                        return 0;
                    }
                    LauncherInstance.CloseLegacyWindows();
                    System.Windows.Application app = new System.Windows.Application();
                    // With OnMainWindowClose, closing the LauncherWindow ends app.Run even if
                    // other windows are still open.
                    app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    string startup = LauncherSettings.DefaultFile;
                    // Option gives null for a flag that is absent, so Resolve receives null for
                    // --lang= or --display= when they are not passed.
                    LauncherSettings settings = LauncherSettings.Resolve(
                        LauncherSettings.Load(startup),
                        Option(args, "--lang="),
                        Option(args, "--display="),
                        System.Globalization.CultureInfo.CurrentUICulture.Name);
                    bool recovery = Array.IndexOf(args, "--update-recovery") >= 0;
                    app.Run(new LauncherWindow(settings.Language, settings.Display, recovery,
                        startup, settings.Animations));
                    return 0;
                }
                finally { if (instance != null) instance.Dispose(); }
            }
            catch (Exception error)
            {
                // Any exception during startup, including from the update path, ends here as a
                // message box and exit code 1.
                System.Windows.MessageBox.Show(
                    "The launcher could not start.\n\n" + error.Message,
                    "CalnoTra", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Returns the text after the first argument that starts with prefix, compared ordinally.
        /// For example, "--lang=de" gives "de", a bare "--lang=" gives an empty string, and no
        /// match gives null.
        /// </summary>
        private static string Option(string[] args, string prefix)
        {
            foreach (string argument in args)
            {
                if (argument.StartsWith(prefix, StringComparison.Ordinal))
                    return argument.Substring(prefix.Length);
            }
            return null;
        }

        internal static Stream Resource(string name)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Resource names are prefixed with "CalnoTra.", so Image("x.png") reads
            // "CalnoTra.x.png".
            Stream stream = assembly.GetManifestResourceStream("CalnoTra." + name);
            if (stream == null)
                throw new FileNotFoundException("An embedded launcher resource is missing: " + name);
            return stream;
        }

        internal static BitmapSource Image(string name)
        {
            using (Stream stream = Resource(name))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the using block can close the
                // stream before the image is returned. Freeze makes the bitmap read-only and
                // usable across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
