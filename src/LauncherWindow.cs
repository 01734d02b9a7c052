using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace CalnoTra.Launcher
{
    /// <summary>
    /// The launcher's one window, built in code: portal links, PLAY, news, server status, the
    /// settings panel and the self-update check that runs once it has loaded.
    /// </summary>
    internal sealed class LauncherWindow : Window
    {
        // ERROR_DISK_FULL (112) and ERROR_HANDLE_DISK_FULL (39) as the HRESULTs an IOException
        // carries.
        private const int DiskFull = unchecked((int)0x80070070);
        private const int HandleDiskFull = unchecked((int)0x80070027);
        private static readonly string[] LanguageCodes = { "en", "pt-BR", "es" };
        private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(0xE8, 0xC0, 0x6A));
        private static readonly Brush Panel = new SolidColorBrush(Color.FromArgb(0xB0, 0x10, 0x0C, 0x18));

        private readonly bool recovery;
        private readonly string startup;
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        // Every shown text registers how to set it, so a language change renews them all.
        private readonly List<Action> texts = new List<Action>();
        private readonly Storyboard decor = new Storyboard();
        private readonly Storyboard pulse = new Storyboard();
        private readonly TextBlock status;
        private readonly ProgressBar progress;
        private readonly Button play;
        private readonly Grid orb;
        private readonly TextBlock server;
        private readonly StackPanel newsList = new StackPanel();
        private readonly Button retry;
        private readonly TextBlock reducedMotion;
        private readonly Border settingsPanel;
        private string language;
        private string display;
        private bool animations;
        // Kept for this run only: LauncherSettings has no field for it.
        private bool minimizeOnPlay = true;
        private string statusKey = "ready";
        private object[] statusValues = new object[0];
        private string realm;
        private string feed;
        private string newsState = "newsLoading";

        internal LauncherWindow(string language, string display, bool recovery, string startup, bool animations)
        {
            this.language = language;
            this.display = display;
            this.recovery = recovery;
            this.startup = startup;
            this.animations = animations;
            Title = "CalnoTra";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Icon = App.Image("Icon.ico");
            Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x08, 0x12));
            FontFamily = new FontFamily("Segoe UI");
            MouseLeftButtonDown += (sender, e) => DragMove();
            SourceInitialized += Fit;
            Loaded += Start;
            Closed += (sender, e) => closing.Cancel();

            status = Text("", 14, FontWeights.Normal);
            ShowStatus(statusKey);
            progress = new ProgressBar { Height = 6, Maximum = 1, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
                Foreground = Gold, Background = Panel, BorderThickness = new Thickness(0) };
            play = Command("play", Play);
            play.FontSize = 28;
            play.Padding = new Thickness(64, 14, 64, 14);
            play.HorizontalAlignment = HorizontalAlignment.Left;
            // PLAY waits until the update check has ended.
            play.IsEnabled = false;
            orb = Orb();
            server = new TextBlock { Foreground = Gold, FontSize = 12, Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            retry = Command("retry", (sender, e) => LoadNews());
            reducedMotion = Label("reducedMotion", 12, FontWeights.Normal);
            settingsPanel = Settings();

            DockPanel page = new DockPanel { Margin = new Thickness(28, 16, 28, 24) };
            UIElement top = TopBar();
            DockPanel.SetDock(top, Dock.Top);
            page.Children.Add(top);
            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            UIElement news = News();
            Grid.SetColumn(news, 1);
            body.Children.Add(Main());
            body.Children.Add(news);
            page.Children.Add(body);

            Grid root = new Grid { Background = new ImageBrush(App.Image("background.png")) { Stretch = Stretch.UniformToFill } };
            root.Children.Add(Decor());
            root.Children.Add(page);
            root.Children.Add(settingsPanel);
            Content = root;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr window, int flags);
        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo
        {
            internal int Size;
            internal int MonitorLeft, MonitorTop, MonitorRight, MonitorBottom;
            internal int WorkLeft, WorkTop, WorkRight, WorkBottom;
            internal int Flags;
        }

        private void Fit(object sender, EventArgs e)
        {
            // Flag 2 takes the screen nearest the window. Its work area comes in device pixels,
            // which WindowFit turns into units: 1920 × 1040 pixels at 1.25 are 1536 × 832.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            MonitorInfo screen = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            GetMonitorInfo(MonitorFromWindow(handle, 2), ref screen);
            double scale = HwndSource.FromHwnd(handle).CompositionTarget.TransformToDevice.M11;
            double width = screen.WorkRight - screen.WorkLeft;
            double height = screen.WorkBottom - screen.WorkTop;
            WindowSize size = WindowFit.ForWorkArea(width, height, scale);
            Width = size.Width;
            Height = size.Height;
            Left = screen.WorkLeft / scale + (width / scale - size.Width) / 2;
            Top = screen.WorkTop / scale + (height / scale - size.Height) / 2;
        }

        private async void Start(object sender, RoutedEventArgs e)
        {
            UpdateMotion();
            LoadNews();
            LoadRealms();
            await CheckForUpdate();
            play.IsEnabled = true;
        }

        private UIElement TopBar()
        {
            DockPanel bar = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            Button close = Command("close", (sender, e) => Close());
            Button minimize = Command("minimize", (sender, e) => WindowState = WindowState.Minimized);
            DockPanel.SetDock(close, Dock.Right);
            DockPanel.SetDock(minimize, Dock.Right);
            bar.Children.Add(close);
            bar.Children.Add(minimize);
            StackPanel left = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock subtitle = Label("subtitle", 13, FontWeights.SemiBold);
            subtitle.Foreground = Gold;
            subtitle.VerticalAlignment = VerticalAlignment.Center;
            left.Children.Add(subtitle);
            left.Children.Add(new Border { Child = Label("portable", 10, FontWeights.Bold), BorderBrush = Gold, BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            left.Children.Add(server);
            bar.Children.Add(left);
            return bar;
        }

        private UIElement Main()
        {
            DockPanel main = new DockPanel { Margin = new Thickness(0, 0, 24, 0) };
            WrapPanel links = new WrapPanel();
            foreach (string action in new[] { "account", "news", "ranking", "site" })
            {
                string route = action;
                links.Children.Add(Command(action, (sender, e) => Open(OfficialLinks.For(route, language, null))));
            }
            links.Children.Add(Command("settings", (sender, e) => settingsPanel.Visibility = Visibility.Visible));
            DockPanel.SetDock(links, Dock.Top);
            main.Children.Add(links);
            StackPanel launch = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            launch.Children.Add(Label("tagline", 26, FontWeights.Light));
            launch.Children.Add(orb);
            launch.Children.Add(play);
            status.Margin = new Thickness(0, 12, 0, 0);
            launch.Children.Add(status);
            launch.Children.Add(progress);
            TextBlock note = Label("browserNote", 12, FontWeights.Normal);
            note.Opacity = 0.7;
            note.Margin = new Thickness(0, 12, 0, 0);
            launch.Children.Add(note);
            main.Children.Add(launch);
            return main;
        }

        private UIElement News()
        {
            StackPanel news = new StackPanel();
            TextBlock heading = Label("latest", 16, FontWeights.Bold);
            heading.Foreground = Gold;
            news.Children.Add(heading);
            news.Children.Add(newsList);
            news.Children.Add(retry);
            return new Border { Child = news, Background = Panel, Padding = new Thickness(16), VerticalAlignment = VerticalAlignment.Top };
        }

        private Grid Orb()
        {
            Ellipse ring = new Ellipse { Width = 76, Height = 76, Stroke = Gold, StrokeThickness = 3 };
            TextBlock text = Label("loadingOrb", 10, FontWeights.Bold);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            Grid value = new Grid { Width = 76, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8), Visibility = Visibility.Collapsed };
            value.Children.Add(ring);
            value.Children.Add(text);
            DoubleAnimation beat = new DoubleAnimation(1, 0.3, TimeSpan.FromSeconds(0.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            Storyboard.SetTarget(beat, ring);
            Storyboard.SetTargetProperty(beat, new PropertyPath(UIElement.OpacityProperty));
            pulse.Children.Add(beat);
            return value;
        }

        private Canvas Decor()
        {
            Canvas canvas = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            // Left, top, diameter and seconds of one slow fade, for two soft glows.
            double[][] glows = { new double[] { -140, -120, 460, 9 }, new double[] { 620, 260, 560, 13 } };
            foreach (double[] glow in glows)
            {
                Ellipse shape = new Ellipse { Width = glow[2], Height = glow[2], Opacity = 0.3,
                    Fill = new RadialGradientBrush(Color.FromArgb(0x70, 0xE8, 0xC0, 0x6A), Colors.Transparent) };
                Canvas.SetLeft(shape, glow[0]);
                Canvas.SetTop(shape, glow[1]);
                canvas.Children.Add(shape);
                DoubleAnimation fade = new DoubleAnimation(0.15, 0.6, TimeSpan.FromSeconds(glow[3])) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                Storyboard.SetTarget(fade, shape);
                Storyboard.SetTargetProperty(fade, new PropertyPath(UIElement.OpacityProperty));
                decor.Children.Add(fade);
            }
            return canvas;
        }

        private Border Settings()
        {
            StackPanel panel = new StackPanel { Width = 420 };
            TextBlock heading = Label("settings", 22, FontWeights.Bold);
            heading.Foreground = Gold;
            panel.Children.Add(heading);
            panel.Children.Add(Label("settingsSubtitle", 13, FontWeights.Normal));
            panel.Children.Add(Label("language", 13, FontWeights.SemiBold));
            ComboBox languages = new ComboBox { ItemsSource = new[] { "English", "Português", "Español" },
                SelectedIndex = Array.IndexOf(LanguageCodes, Languages.Normalize(language)) };
            // The texts change language as soon as one is picked.
            languages.SelectionChanged += (sender, e) => ApplyLanguage(LanguageCodes[languages.SelectedIndex]);
            panel.Children.Add(languages);
            panel.Children.Add(Label("displayMode", 13, FontWeights.SemiBold));
            RadioButton windowed = Localized(new RadioButton { IsChecked = display != "fullscreen", Foreground = Brushes.White }, "windowed", SetContent);
            RadioButton fullscreen = Localized(new RadioButton { IsChecked = display == "fullscreen", Foreground = Brushes.White }, "fullscreen", SetContent);
            panel.Children.Add(windowed);
            panel.Children.Add(fullscreen);
            CheckBox motion = Localized(new CheckBox { IsChecked = animations, Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 0) }, "animations", SetContent);
            panel.Children.Add(motion);
            panel.Children.Add(reducedMotion);
            CheckBox minimize = Localized(new CheckBox { IsChecked = minimizeOnPlay, Foreground = Brushes.White }, "minimizeOnPlay", SetContent);
            panel.Children.Add(minimize);
            panel.Children.Add(Label("automaticUpdates", 12, FontWeights.Normal));
            panel.Children.Add(Command("done", (sender, e) =>
            {
                LauncherSettings chosen = new LauncherSettings { Language = language,
                    Display = fullscreen.IsChecked == true ? "fullscreen" : "windowed", Animations = motion.IsChecked == true };
                if (!chosen.Save(startup)) Log.Write("settings", new IOException("The settings could not be saved to " + startup));
                display = chosen.Display;
                animations = chosen.Animations;
                minimizeOnPlay = minimize.IsChecked == true;
                UpdateMotion();
                settingsPanel.Visibility = Visibility.Collapsed;
            }));
            foreach (UIElement child in panel.Children)
            {
                ((FrameworkElement)child).Margin = new Thickness(0, 6, 0, 0);
            }
            return new Border { Background = new SolidColorBrush(Color.FromArgb(0xA0, 0, 0, 0)), Visibility = Visibility.Collapsed,
                Child = new Border { Child = panel, Background = Panel, BorderBrush = Gold, BorderThickness = new Thickness(1),
                    Padding = new Thickness(28), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        }

        private async void Play(object sender, RoutedEventArgs e)
        {
            play.IsEnabled = false;
            orb.Visibility = Visibility.Visible;
            UpdateMotion();
            try
            {
                CancellationToken token = closing.Token;
                // Prepare reports from its worker thread; each report is shown on the window's.
                string directory = await Task.Run(() => GameClient.Prepare(token,
                    (stage, value) => Dispatcher.BeginInvoke(new Action(() => ShowProgress(stage, value)))));
                if (await CloseOlderClients(directory))
                {
                    ShowStatus("opening");
                    using (await Task.Run(() => Process.Start(ClientCommand.For(directory, language, display)))) { }
                    if (minimizeOnPlay) WindowState = WindowState.Minimized;
                }
                ShowStatus("ready");
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
            catch (RuntimeDownloadException error) { Fail("downloadFailed", error); }
            catch (IOException error) when (error.HResult == DiskFull || error.HResult == HandleDiskFull) { Fail("diskFull", error); }
            catch (Exception error) { Fail("gameFailed", error); }
            finally
            {
                orb.Visibility = Visibility.Collapsed;
                progress.Visibility = Visibility.Collapsed;
                UpdateMotion();
                play.IsEnabled = true;
            }
        }

        private void ShowProgress(string stage, double value)
        {
            progress.Visibility = Visibility.Visible;
            progress.Value = value;
            int percent = (int)(value * 100);
            // MB of 1048576 bytes: half of the 158318730-byte runtime shows as 75 of 150 MB.
            if (stage == "download") ShowStatus("downloading", percent, (long)(value * RuntimeInfo.Spec.Bytes) / 1048576, RuntimeInfo.Spec.Bytes / 1048576);
            else ShowStatus("preparing", percent);
        }

        /// <summary>
        /// False when older clients run and the player chose not to close them; every returned
        /// process is disposed.
        /// </summary>
        private async Task<bool> CloseOlderClients(string directory)
        {
            List<Process> older = GameClient.OlderWindows(directory);
            try
            {
                if (older.Count == 0) return true;
                if (MessageBox.Show(this, Copy.Get(language, "restartGame"), "CalnoTra", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
                foreach (Process process in older) process.CloseMainWindow();
                // Each client gets up to 30 seconds to close; one that hangs does not hold PLAY.
                await Task.Run(() => { foreach (Process process in older) process.WaitForExit(30000); });
                return true;
            }
            finally
            {
                foreach (Process process in older) process.Dispose();
            }
        }

        private async Task CheckForUpdate()
        {
            if (recovery)
            {
                ShowStatus("updateUnavailable");
                return;
            }
            ShowStatus("checkingUpdates");
            UpdatePlan plan = null;
            try
            {
                using (UpdateClient client = new UpdateClient())
                {
                    UpdateManifest release = await client.CheckAsync(closing.Token);
                    if (!release.IsNewerThan(App.CurrentVersion))
                    {
                        ShowStatus("ready");
                        return;
                    }
                    ShowStatus("downloadingUpdate", 0);
                    string package = await client.DownloadAsync(release, UpdatePlan.CacheDirectory,
                        new Progress<double>(value => ShowStatus("downloadingUpdate", (int)(value * 100))), closing.Token);
                    ShowStatus("installingUpdate");
                    string target = Assembly.GetExecutingAssembly().Location;
                    int parent;
                    using (Process current = Process.GetCurrentProcess()) parent = current.Id;
                    plan = await Task.Run(() => UpdateApply.Prepare(target, package, release, parent, language, display, UpdatePlan.CacheDirectory));
                    using (Process helper = UpdateApply.StartHelper(plan))
                    {
                        if (helper == null) throw new InvalidOperationException("The update helper did not start.");
                    }
                    // The helper waits for this process to exit before it replaces the exe.
                    Close();
                }
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (plan != null)
                {
                    UpdateApply.DeleteOwned(plan.Stage);
                    UpdateApply.DeleteOwned(plan.File);
                }
                Fail("updateUnavailable", error);
            }
        }

        private async void LoadNews()
        {
            newsState = "newsLoading";
            ShowNews();
            try
            {
                feed = await NewsClient.LoadAsync(closing.Token);
                newsState = null;
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                Log.Write("news", error);
                newsState = "newsUnavailable";
            }
            ShowNews();
        }

        private void ShowNews()
        {
            newsList.Children.Clear();
            retry.Visibility = newsState == "newsUnavailable" ? Visibility.Visible : Visibility.Collapsed;
            if (newsState != null)
            {
                newsList.Children.Add(Text(Copy.Get(language, newsState), 13, FontWeights.Normal));
                return;
            }
            List<NewsItem> items = NewsItem.ParseAll(feed, language, 3);
            if (items.Count == 0) newsList.Children.Add(Entry(Copy.Get(language, "newsFallbackTitle"), Copy.Get(language, "newsFallbackSummary"), null));
            foreach (NewsItem item in items) newsList.Children.Add(Entry(item.Title, item.Summary, item.Id));
        }

        /// <summary>
        /// One news entry; a null id opens the news index.
        /// </summary>
        private Button Entry(string title, string summary, string id)
        {
            StackPanel content = new StackPanel();
            content.Children.Add(Text(title, 14, FontWeights.SemiBold));
            content.Children.Add(Text(summary, 12, FontWeights.Normal));
            Button entry = new Button { Content = content, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), Cursor = Cursors.Hand };
            entry.Click += (sender, e) => Open(OfficialLinks.For("news", language, id));
            return entry;
        }

        private async void LoadRealms()
        {
            try
            {
                realm = RealmStatus.Parse(await NewsClient.LoadRealmsAsync(closing.Token));
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                Log.Write("realms", error);
                realm = null;
            }
            ShowRealm();
        }

        private void ShowRealm()
        {
            // An unknown status hides the line rather than guessing.
            server.Visibility = realm == null ? Visibility.Collapsed : Visibility.Visible;
            if (realm != null) server.Text = Copy.Get(language, realm == "online" ? "serversOnline" : "serversMaintenance");
        }

        private void Open(Uri address)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })) { }
            }
            catch (Exception error)
            {
                Fail("openFailed", error);
            }
        }

        private void ApplyLanguage(string value)
        {
            language = value;
            foreach (Action apply in texts) apply();
            ShowStatus(statusKey, statusValues);
            ShowRealm();
            ShowNews();
        }

        private void UpdateMotion()
        {
            bool moving = animations && SystemParameters.ClientAreaAnimation;
            reducedMotion.Visibility = SystemParameters.ClientAreaAnimation ? Visibility.Collapsed : Visibility.Visible;
            if (moving) decor.Begin(this, true);
            else decor.Stop(this);
            if (moving && orb.Visibility == Visibility.Visible) pulse.Begin(this, true);
            else pulse.Stop(this);
        }

        private void Fail(string key, Exception error)
        {
            Log.Write(key, error);
            ShowStatus(key);
        }

        private void ShowStatus(string key, params object[] values)
        {
            statusKey = key;
            statusValues = values;
            status.Text = string.Format(CultureInfo.CurrentCulture, Copy.Get(language, key), values);
        }

        private T Localized<T>(T element, string key, Action<T, string> show)
        {
            Action apply = () => show(element, Copy.Get(language, key));
            texts.Add(apply);
            apply();
            return element;
        }

        private static void SetContent(ContentControl control, string text)
        {
            control.Content = text;
        }

        private TextBlock Label(string key, double size, FontWeight weight)
        {
            return Localized(Text("", size, weight), key, (block, text) => block.Text = text);
        }

        private static TextBlock Text(string text, double size, FontWeight weight)
        {
            return new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        }

        private Button Command(string key, RoutedEventHandler click)
        {
            Button button = Localized(new Button { Foreground = Brushes.White, Background = Panel, BorderBrush = Gold, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand }, key, SetContent);
            button.Click += click;
            return button;
        }
    }
}
