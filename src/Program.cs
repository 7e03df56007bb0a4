/*
 * Runs either as a headless command that analyzes or installs a song pack and writes a JSON result
 * file, or as a WPF window whose layout is read from a XAML file next to the executable. The
 * window searches for StepMania installations in the background and accepts an archive chosen in a
 * dialog or dropped onto it. It analyzes the archive into a PackPlan on a worker task and lets the
 * user pick song groups in a paged dialog. It then installs those groups with throttled progress
 * and cancellation. The fields archive, preview, selectedGroups, cancellation and busy carry state
 * between these steps, and an import only proceeds after an analysis has succeeded.
 */
using SimFileLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;

namespace SimFileLoader
{
    /// <summary>
    /// Chooses a mode from the exact shape of the arguments; anything unrecognized falls through to
    /// the window.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Do not let a localized Windows language change XAML's en-US
            // number/time formatting to a comma decimal separator.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            // The self-test mode needs exactly two arguments, and its return value becomes the
            // process exit code unchanged.
            if (args.Length == 2 && args[0] == "--self-test")
            {
                return SelfTest.Run(args[1]);
            }
            // Analyze takes three arguments (command, archive, output file) and import takes four
            // (command, archive, game root, output file), so the output path is always the last
            // argument. For example, "--import-pack a.zip C:\Game out.json" calls Install("a.zip",
            // "C:\Game") and writes out.json.
            if ((args.Length == 3 && args[0] == "--analyze-pack") ||
                (args.Length == 4 && args[0] == "--import-pack"))
            {
                try
                {
                    PackPlan plan = args[0] == "--analyze-pack"
                        ? PackImporter.Analyze(args[1])
                        : PackImporter.Install(args[1], args[2]);
                    // The serializer's default length limit is raised to 32 × 1024 × 1024 =
                    // 33,554,432 characters, so the per-file item list of a large pack can still
                    // be serialized.
                    var js = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                    // Anonymous objects give the JSON lowercase keys, and each item is reduced to
                    // its relative path and byte length.
                    File.WriteAllText(args[args.Length - 1], js.Serialize(new {
                        group = plan.Group,
                        tracks = plan.Tracks,
                        bytes = plan.Bytes,
                        groups = plan.Groups,
                        skipped = plan.Skipped,
                        items = plan.Items.Select(i => new { path = i.RelativePath, bytes = i.Entry.Length }).ToArray()
                    }));
                    return 0;
                }
                catch (Exception ex)
                {
                    // A failure writes an object holding only the error message to the same output
                    // file and returns 1, so a caller can read that file in either case.
                    File.WriteAllText(args[args.Length - 1], new JavaScriptSerializer().Serialize(new { error = ex.Message }));
                    return 1;
                }
            }
            try
            {
                var app = new Application();
                // A game root is only taken from exactly two arguments starting with --game-root;
                // otherwise an empty string is passed on.
                var root = args.Length == 2 && args[0] == "--game-root" ? args[1] : "";
                // Run blocks until the window closes and returns the application's exit code.
                return app.Run(new LoaderWindow(root).Window);
            }
            catch (Exception ex)
            {
                // A missing XAML file, a failed cast, or a named element that Find cannot locate
                // aborts construction and ends up here.
                System.Windows.MessageBox.Show("SimFile Loader could not start. Please reinstall the application.\n\n" + ex.Message, "SimFile Loader", MessageBoxButton.OK, MessageBoxImage.Hand);
                return 1;
            }
        }
    }

    /// <summary>
    /// One candidate game folder; ToString supplies the ComboBox display text, falling back from
    /// Label to Root to a fixed name.
    /// </summary>
    sealed class Installation
    {
        public string Root { get; set; }
        public string Label { get; set; }
        public override string ToString() { return Label ?? Root ?? "StepMania"; }
    }

    /// <summary>
    /// Wraps a Window loaded from XAML instead of deriving from Window, and wires every handler
    /// onto named elements of that layout.
    /// </summary>
    sealed class LoaderWindow
    {
        public Window Window { get; private set; }
        readonly ComboBox roots;
        readonly TextBlock status;
        readonly TextBlock hint;
        readonly TextBlock package;
        readonly TextBlock discovery;
        readonly TextBlock rootPrompt;
        readonly Button choose;
        readonly Button install;
        readonly Button folder;
        readonly Button search;
        readonly Border statusCard;
        readonly Border dropZone;
        /// <summary>
        /// Path of the last pack that analyzed successfully; null before that, after a failed
        /// analysis and after a successful import. Install stays disabled while it is null.
        /// </summary>
        string archive;
        /// <summary>
        /// True while a background operation runs; it blocks drops, new analyses, imports and
        /// closing the window.
        /// </summary>
        bool busy;
        /// <summary>
        /// Non-null only during an analysis or import, and created before SetBusy(true) so the
        /// Cancel button is enabled; disposed and cleared in each finally.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// Plan of the analyzed pack; Pack details can only open while it is set.
        /// </summary>
        PackPlan preview;
        /// <summary>
        /// Group names to install; it starts as every group in the plan and is edited in place by
        /// the checkboxes in Pack details.
        /// </summary>
        List<string> selectedGroups;
        readonly Button packDetails;
        readonly Button cancel;
        readonly TextBlock licenseStatus;
        readonly Button licenseDetails;
        LicenseReport licenseReport;

        public LoaderWindow(string gameRoot)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            using (var stream = File.OpenRead(Path.Combine(baseDir, "SongLoader.xaml")))
                Window = (Window)XamlReader.Load(stream);
            // Shrinks the window to the work area minus 20 pixels, but never below the minimum
            // size. With a XAML height of 800, MinHeight 500 and a work area of 740: Max(500, 720)
            // = 720, then Min(800, 720) = 720. With a work area of 400 the result is 500, because
            // MinHeight wins.
            Window.Height = Math.Min(Window.Height, Math.Max(Window.MinHeight, SystemParameters.WorkArea.Height - 20));
            Window.Width = Math.Min(Window.Width, Math.Max(Window.MinWidth, SystemParameters.WorkArea.Width - 20));
            // Each Find throws if its element is missing, so a layout without any of these names
            // stops construction.
            roots = Find<ComboBox>("Root");
            status = Find<TextBlock>("Status");
            hint = Find<TextBlock>("NextHint");
            package = Find<TextBlock>("PackageName");
            discovery = Find<TextBlock>("Discovery");
            rootPrompt = Find<TextBlock>("RootPrompt");
            statusCard = Find<Border>("StatusCard");
            choose = Find<Button>("Choose");
            install = Find<Button>("Install");
            folder = Find<Button>("Folder");
            search = Find<Button>("Search");
            dropZone = Find<Border>("DropZone");
            licenseStatus = Find<TextBlock>("LicenseStatus");
            licenseDetails = Find<Button>("LicenseDetails");
            packDetails = Find<Button>("PackDetails");
            cancel = Find<Button>("CancelOperation");
            packDetails.Click += delegate { ShowPackDetails(); };
            // Cancel only signals the token; AnalyzeAsync or ImportAsync handle the resulting
            // exception and clean up.
            cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); };
            licenseDetails.Click += delegate { ShowLicenseDetails(); };
            string brandMark = Path.Combine(baseDir, "brand-mark.png");
            // The images and the Help button are optional: missing files are skipped, and Help
            // uses an as-cast instead of Find.
            if (File.Exists(brandMark)) Find<Image>("BrandMark").Source = new BitmapImage(new Uri(brandMark));
            string appIcon = Path.Combine(baseDir, "favicon.ico");
            if (File.Exists(appIcon)) Window.Icon = BitmapFrame.Create(new Uri(appIcon));
            var help = Window.FindName("Help") as Button;
            if (help != null) help.Click += delegate {
                System.Windows.MessageBox.Show(Window,
                    "1. Download a ZIP, SMZIP, RAR or 7z song pack, then choose it or drop it into this window. Do not unzip it.\n\n2. Choose the StepMania installation you play. Use Browse if it is not listed.\n\n3. Select Add to My Game. Reload your game's song library or restart the game to play your new songs.\n\nEach song needs music and a step chart. Existing song groups are never overwritten. Search results are not verified packs.\n\nLicense details shows plain-text documents from the selected archive. It does not verify ownership or grant permission, and never blocks installation based on licensing. You may have separate permission. Check each pack's terms before use, including personal use. Commercial use requires appropriate rights.",
                    "Getting Started — SimFile Loader", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
            };
            roots.SelectionChanged += delegate { UpdateState(); };
            choose.Click += async delegate {
                var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose a Song Pack", Filter = "Song packs (*.zip;*.smzip;*.rar;*.7z)|*.zip;*.smzip;*.rar;*.7z" };
                // ShowDialog returns bool?, so only an explicit true leads to analysis.
                if (dialog.ShowDialog(Window) == true) await AnalyzeAsync(dialog.FileName);
            };
            folder.Click += delegate { Browse(); };
            search.Click += delegate {
                try
                {
                    // UseShellExecute lets the shell open the URL in the default browser.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.google.com/search?q=" + Uri.EscapeDataString("StepMania song packs simfiles download dance pad .sm .ssc")) { UseShellExecute = true });
                    Message("Your browser is open. Download a ZIP, SMZIP, RAR or 7z pack, then drop it here or choose the file.", "info");
                }
                catch (Exception ex) { Message("Could not open your browser. " + FriendlyError(ex), "error"); }
            };
            install.Click += async delegate { await ImportAsync(); };
            // The drag cursor shows Copy only for a single file that IsPack accepts while nothing
            // is running; Handled stops other handlers from changing the effect.
            dropZone.PreviewDragOver += delegate(object sender, System.Windows.DragEventArgs e) {
                var files = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                e.Effects = !busy && files != null && files.Length == 1 && PackImporter.IsPack(files[0])
                    ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
                e.Handled = true;
            };
            // The drop handler checks the same conditions again and reports an error for several
            // files or a non-pack file.
            dropZone.Drop += async delegate(object sender, System.Windows.DragEventArgs e) {
                e.Handled = true;
                if (busy) return;
                var files = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                if (files == null || files.Length != 1 || !PackImporter.IsPack(files[0])) { Message("Drop one ZIP, SMZIP, RAR or 7z song pack at a time.", "error"); return; }
                await AnalyzeAsync(files[0]);
            };
            // Closing is refused while busy; the user has to wait for the operation or cancel it.
            Window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) {
                if (!busy) return;
                e.Cancel = true;
                Message("Please wait for the current operation to finish before closing.", "info");
            };
            // The search runs on the thread pool, and the results are added after the await, back
            // on the UI thread. No cancellation source exists here, so SetBusy leaves Cancel
            // disabled and the search cannot be canceled.
            Window.Loaded += async delegate {
                SetBusy(true, "Looking for your StepMania installation…");
                try
                {
                    var found = await System.Threading.Tasks.Task.Run(() => InstallationFinder.Find(gameRoot));
                    foreach (var candidate in found) roots.Items.Add(candidate);
                    // Auto-selects only when exactly one installation is found; with several, the
                    // user has to choose.
                    if (found.Count == 1) roots.SelectedIndex = 0;
                    discovery.Text = found.Count == 1 ? "One installation found — selected automatically."
                        : found.Count > 1 ? "Choose the installation you play. The folder path helps you tell them apart."
                        : "No installation found. Select Browse and choose your main StepMania folder.";
                }
                catch (Exception ex) { discovery.Text = "Select Browse to locate your game. " + FriendlyError(ex); }
                finally { SetBusy(false, null); }
            };
            UpdateState();
        }
        /// <summary>
        /// The as-cast makes an element of the wrong type fail the same way as a missing one.
        /// </summary>
        T Find<T>(string name) where T : class { var item = Window.FindName(name) as T; if (item == null) throw new InvalidDataException("Missing interface element: " + name); return item; }

        /// <summary>
        /// A null report restores the prompt text and disables License details; the tooltip repeats
        /// the text so it can be read in full on hover.
        /// </summary>
        void SetLicense(LicenseReport report)
        {
            licenseReport = report;
            licenseDetails.IsEnabled = report != null;
            licenseStatus.Text = report == null ? "Pack license: choose a pack to check." : report.Summary;
            licenseStatus.ToolTip = licenseStatus.Text;
        }

        /// <summary>
        /// Builds a modal viewer in code over the pages that PackLicenses.Pages returns; the
        /// closures share the page index.
        /// </summary>
        void ShowLicenseDetails()
        {
            if (licenseReport == null) return;
            List<string> pages = PackLicenses.Pages(licenseReport.Details); int page = 0;
            var dialog = new Window { Owner = Window, Title = "Pack License — Unverified Documents", Width = 730, Height = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = (Brush)new BrushConverter().ConvertFromString("#F4F5F9"), FontFamily = new FontFamily("Segoe UI") };
            var layout = new DockPanel { Margin = new Thickness(22) };
            var nav = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
            var close = new Button { Content = "Close", Padding = new Thickness(16,7,16,7), IsCancel = true };
            var next = new Button { Content = "Next", Padding = new Thickness(16,7,16,7), Margin = new Thickness(8,0,8,0) };
            var previous = new Button { Content = "Previous", Padding = new Thickness(16,7,16,7) };
            var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // Right-docked children stack from the right in the order added, so Close ends up
            // rightmost, then Next, then Previous, and the page count fills what is left.
            DockPanel.SetDock(close, Dock.Right); DockPanel.SetDock(next, Dock.Right); DockPanel.SetDock(previous, Dock.Right);
            nav.Children.Add(close); nav.Children.Add(next); nav.Children.Add(previous); nav.Children.Add(count);
            // The navigation bar and notice are added before the Viewbox, so the Viewbox, as the
            // last child, fills the remaining centre.
            DockPanel.SetDock(nav, Dock.Bottom); layout.Children.Add(nav);
            var notice = new TextBlock { Text = "Documents are clues, not proof of permission.", FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(notice, Dock.Top); layout.Children.Add(notice);
            var content = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 13, LineHeight = 18, TextWrapping = TextWrapping.NoWrap };
            // DownOnly shrinks wide unwrapped text to fit but never enlarges a short page.
            layout.Children.Add(new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Child = content });
            dialog.Content = layout;
            // With 3 pages and page = 2 this shows "Page 3 of 3", enables Previous, and disables
            // Next because 3 < 3 is false.
            Action refresh = delegate { content.Text = pages[page]; count.Text = "Page " + (page + 1) + " of " + pages.Count; previous.IsEnabled = page > 0; next.IsEnabled = page + 1 < pages.Count; };
            previous.Click += delegate { if (page > 0) page--; refresh(); };
            next.Click += delegate { if (page + 1 < pages.Count) page++; refresh(); };
            close.Click += delegate { dialog.Close(); };
            refresh(); dialog.ShowDialog();
        }

        /// <summary>
        /// Install needs no running operation, an analyzed archive and a selected root. The hint is
        /// left alone while busy, so the text set by SetBusy stays visible.
        /// </summary>
        void UpdateState()
        {
            rootPrompt.Visibility = roots.SelectedItem == null ? Visibility.Visible : Visibility.Collapsed;
            install.IsEnabled = !busy && archive != null && roots.SelectedItem != null;
            if (busy) return;
            hint.Text = archive == null ? "Choose a downloaded song pack to continue."
                : roots.SelectedItem == null ? "Choose your game from the list above."
                : "You're all set. Add this pack with one click.";
        }

        /// <summary>
        /// busy is set before UpdateState runs so it sees the new value. Cancel is enabled only
        /// when a cancellation source exists, and Pack details is disabled during any operation.
        /// </summary>
        void SetBusy(bool value, string text)
        {
            busy = value; choose.IsEnabled = folder.IsEnabled = search.IsEnabled = roots.IsEnabled = !value; dropZone.AllowDrop = !value; cancel.IsEnabled = value && cancellation != null; packDetails.IsEnabled = !value && preview != null;
            if (value) hint.Text = text;
            UpdateState();
        }
        /// <summary>
        /// Only "error" and "success" have their own colours; any other kind gets the neutral
        /// background.
        /// </summary>
        void Message(string text, string kind)
        {
            status.Text = text;
            statusCard.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(kind == "error" ? "#FFF0E7" : kind == "success" ? "#E1F3EA" : "#EAF0F8");
        }
        /// <summary>
        /// Known access and path-length errors get fixed advice; other messages have whitespace
        /// runs collapsed to single spaces and are cut to 160 characters.
        /// </summary>
        static string FriendlyError(Exception ex)
        {
            if (ex is UnauthorizedAccessException) return "Windows did not allow access to this folder or file. Choose a location you can write to.";
            if (ex is PathTooLongException) return "A folder or file name is too long. Use a shorter game folder path or a different pack.";
            return ShortText(System.Text.RegularExpressions.Regex.Replace(ex.Message, "\\s+", " "), 160);
        }
        /// <summary>
        /// With a limit of 68, a 100-character name becomes its first 67 characters plus an
        /// ellipsis, 68 characters in total.
        /// </summary>
        static string ShortText(string text, int limit) { return text.Length <= limit ? text : text.Substring(0, limit - 1) + "…"; }

        /// <summary>
        /// The WinForms dialog needs an IWin32Window owner, so a NativeWindow borrows the WPF
        /// window's handle; ReleaseHandle in finally detaches it without destroying the window.
        /// </summary>
        void Browse()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Choose the main StepMania folder containing the Songs folder";
                dialog.ShowNewFolderButton = false;
                var owner = new System.Windows.Forms.NativeWindow();
                owner.AssignHandle(new System.Windows.Interop.WindowInteropHelper(Window).Handle);
                try
                {
                    if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return;
                    // Resolve returns null for a folder it does not accept, and nothing changes in
                    // the list.
                    var found = InstallationFinder.Resolve(dialog.SelectedPath);
                    if (found == null) { Message("Choose a folder containing Songs and StepMania.exe (which may be inside Program).", "error"); return; }
                    // Roots are compared case-insensitively, so browsing to a folder already
                    // listed selects that entry instead of adding a duplicate.
                    var existing = roots.Items.Cast<Installation>().FirstOrDefault(item => string.Equals(item.Root, found.Root, StringComparison.OrdinalIgnoreCase));
                    if (existing == null) roots.Items.Add(found);
                    roots.SelectedItem = existing ?? found;
                    discovery.Text = "Your game is selected. New songs will be added here.";
                }
                finally { owner.ReleaseHandle(); }
            }
        }
        /// <summary>
        /// Clears the previous pack's state before starting, so a failed or canceled analysis
        /// leaves Install and Pack details disabled.
        /// </summary>
        async System.Threading.Tasks.Task AnalyzeAsync(string path)
        {
            if (busy) return;
            archive = null;
            preview = null;
            selectedGroups = null;
            cancellation = new CancellationTokenSource();
            package.Text = ShortText(Path.GetFileName(path), 68);
            package.ToolTip = path;
            SetLicense(null);
            SetBusy(true, "Checking your pack…");
            Message("Checking the pack's folders and files…", "info");
            try
            {
                // The results are assigned only after the await succeeds, on the UI thread.
                var plan = await System.Threading.Tasks.Task.Run(() => PackImporter.Analyze(path, cancellation.Token));
                archive = path;
                preview = plan;
                // By default every group in the pack is selected.
                selectedGroups = plan.Groups.Keys.ToList();
                SetLicense(plan.License);
                // Dividing by 1,048,576 gives mebibytes with at most one decimal: 157,286,400
                // bytes shows as 150 and 1,572,864 as 1.5. The en-US culture keeps a period as the
                // decimal separator.
                Message(string.Format(CultureInfo.GetCultureInfo("en-US"), "{0}  ·  {1} songs  ·  {2:0.#} MB\nReady to add to your selected game.", ShortText(plan.Group, 70), plan.Tracks, plan.Bytes / 1048576.0) + " Skipped extras: " + plan.Skipped.Count + ". See Pack details.", "info");
            }
            catch (OperationCanceledException) { Message("Check canceled. Nothing was installed.", "info"); }
            catch (Exception ex) { Message("We couldn't use this pack. " + FriendlyError(ex) + " Choose a different ZIP, SMZIP, RAR or 7z pack.", "error"); }
            finally { cancellation.Dispose(); cancellation = null; SetBusy(false, null); }
        }
        /// <summary>
        /// Installs the analyzed archive into the selected root. An empty group selection stops
        /// with a message before anything becomes busy.
        /// </summary>
        async System.Threading.Tasks.Task ImportAsync()
        {
            if (busy || archive == null || roots.SelectedItem == null) return;
            // The path and root are copied on the UI thread before the background work starts.
            string path = archive; string root = ((Installation)roots.SelectedItem).Root;
            if (selectedGroups == null || selectedGroups.Count == 0) { Message("Select at least one group in Pack details.", "info"); return; }
            cancellation = new CancellationTokenSource();
            // A Progress created on the UI thread posts its reports back to that thread, so the
            // worker callback can update the hint.
            IProgress<string> progress = new Progress<string>(text => hint.Text = text);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Time of the last report; progress is reported at most once per 150 ms. With done =
            // 30 and total = 120 the text reads 25%, and a total of 0 reports 0% instead of
            // dividing by zero.
            long last = 0;
            SetBusy(true, "Adding songs… Please keep this window open.");
            Message("Adding your songs. Larger packs may take a moment…", "info");
            bool succeeded = false;
            try
            {
                var plan = await System.Threading.Tasks.Task.Run(() => {
                    // The root is checked again on the worker just before installing, so a folder
                    // removed after it was chosen fails with a clear message.
                    if (InstallationFinder.Resolve(root) == null) throw new IOException("The selected installation is no longer available.");
                    return PackImporter.Install(path, root, selectedGroups, cancellation.Token, (done, total) => {
                        long elapsed = watch.ElapsedMilliseconds;
                        if (elapsed - last >= 150) {
                            last = elapsed;
                            progress.Report("Adding songs: " + (total == 0 ? 0 : done * 100 / total) + "% — Cancel is available.");
                        }
                    });
                });
                // After success, Install and Pack details stay disabled until another pack is
                // analyzed.
                archive = null;
                preview = null;
                SetLicense(plan.License);
                package.Text = "Choose another ZIP, SMZIP, RAR or 7z whenever you're ready";
                package.ToolTip = null;
                Message("Added " + plan.Tracks + " songs to " + ShortText(plan.Group, 70) + ".\nReload the song library or restart your game to play them.", "success");
                succeeded = true;
            }
            catch (OperationCanceledException) { Message("Import canceled. No song groups were added.", "info"); }
            catch (Exception ex) { Message("Could not add the pack. " + FriendlyError(ex), "error"); }
            finally { cancellation.Dispose(); cancellation = null; SetBusy(false, null); }
            // This runs after the finally, because SetBusy(false) calls UpdateState, which would
            // overwrite an earlier hint with the choose-a-pack prompt while archive is null.
            if (succeeded) hint.Text = "All done! You can choose another pack.";
        }

        /// <summary>
        /// Shows six group checkboxes per page. Changes go straight into selectedGroups, and the
        /// dialog has no way to undo them.
        /// </summary>
        void ShowPackDetails()
        {
            if (preview == null) return;
            var dialog = new Window { Owner = Window, Title = "Pack details — choose song groups", Width = 720, Height = 480, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244,245,249)), FontFamily = Window.FontFamily, FontSize = 14, Resources = Window.Resources, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock { Text = "Your song groups", FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,8) });
            // A snapshot of the groups, in the dictionary's enumeration order, used for paging.
            var entries = preview.Groups.ToList(); int page = 0;
            var rows = new StackPanel {};
            // Some packs contain dozens of groups. Keep every checkbox paged so
            // the dialog cannot grow beyond the visible Windows work area.
            var note = new TextBlock { Text = "Select groups to add. Existing groups are never overwritten.", Margin = new Thickness(0,0,0,14) };
            root.Children.Add(note);
            root.Children.Add(rows);
            var count = new TextBlock { Margin = new Thickness(0,8,0,12) };
            root.Children.Add(count);
            var navigation = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var previous = new Button { Content = "Previous", Padding = new Thickness(12,6,12,6) };
            var next = new Button { Content = "Next", Padding = new Thickness(12,6,12,6) };
            var skipped = new Button { Content = "Skipped extras (" + preview.Skipped.Count + ")", Padding = new Thickness(12,6,12,6) };
            var done = new Button { Content = "Done", Padding = new Thickness(12,6,12,6) };
            Action refresh = delegate {
                rows.Children.Clear();
                foreach (var entry in entries.Skip(page * 6).Take(6))
                {
                    string name = entry.Key;
                    // IsChecked is set in the initializer before the handlers are attached, so
                    // building a box does not change the selection.
                    var box = new CheckBox { Content = ShortText(name, 72) + " — " + entry.Value + " songs", ToolTip = name, IsChecked = selectedGroups.Contains(name), Margin = new Thickness(0,6,0,6) };
                    // Boxes are rebuilt on each page change, so Checked guards against adding a
                    // name twice.
                    box.Checked += delegate { if (!selectedGroups.Contains(name)) selectedGroups.Add(name); };
                    box.Unchecked += delegate { selectedGroups.Remove(name); };
                    rows.Children.Add(box);
                }
                // (n + 5) / 6 rounds the page count up: 13 groups gives 3 pages. Next is enabled
                // while (page + 1) * 6 < 13, which is true on page 1 (12) and false on page 2
                // (18).
                count.Text = "Page " + (page + 1) + " / " + ((entries.Count + 5) / 6);
                previous.IsEnabled = page > 0;
                next.IsEnabled = (page + 1) * 6 < entries.Count;
            };
            previous.Click += delegate { page--; refresh(); };
            next.Click += delegate { page++; refresh(); };
            skipped.Click += delegate {
                // Skipped entries are shown as a chain of message boxes; OK moves to the next
                // page, and Cancel or closing the box stops.
                List<string> pages = PackLicenses.Pages("Not installed; original archive unchanged.\n" + string.Join("\n", preview.Skipped));
                for (int part = 0; part < pages.Count; part++)
                    if (System.Windows.MessageBox.Show(dialog, pages[part] + "\n\nPage " + (part + 1) + " / " + pages.Count, "Skipped extras — OK: next / Cancel: close", System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK) break;
            };
            done.Click += delegate { dialog.Close(); };
            navigation.Children.Add(previous); navigation.Children.Add(next); navigation.Children.Add(skipped); navigation.Children.Add(done);
            root.Children.Add(navigation);
            dialog.Content = root;
            refresh(); dialog.ShowDialog();
            // This runs after the modal dialog closes. For groups A (10 songs) and B (5 songs)
            // with only B checked, the message reads "1 of 2 groups selected · 5 songs".
            int selectedTracks = selectedGroups.Sum(g => preview.Groups[g]);
            Message(selectedGroups.Count + " of " + preview.Groups.Count + " groups selected · " + selectedTracks + " songs.\nSkipped extras: " + preview.Skipped.Count + ". Original archive stays unchanged.", "info");
        }
    }
}
