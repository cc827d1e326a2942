/*
 * Runs a borderless, themed updater window that downloads and verifies game files through Engine
 * and then starts the game; command-line switches instead run a windowless release check or render
 * a preview image. Main picks the mode, and in normal mode a per-session mutex makes a second
 * launch exit at once. The constructor lays out meters and a button in a 1050x700 design space,
 * scales them to the screen, hides them, and paints them through the artwork overlay, so clicks
 * are routed by bounds. Run updates on a worker thread that reports through ShowProgress, while
 * the busy, failed and cancel fields coordinate the button and closing.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class Updater : Form
{
    /// <summary>
    /// Indexed in parallel with Layouts rows and the colors array in the constructor; index 0 and
    /// index 2 also switch specific styling there.
    /// </summary>
    private static readonly string[] Themes = { "Human", "Dwarf", "Ivory", "Orc", "DarkElf" };
    /// <summary>
    /// Each group of four is x, y, width, height in a 1536x1024 design space; offsets 0, 4 and 8
    /// place the current meter, the overall meter and the start button.
    /// </summary>
    private static readonly int[][] Layouts = {
        new[] { 745,578,356,19, 745,628,356,22, 1185,545,213,111, 1107,570,59,80 },
        new[] { 789,452,525,20, 789,552,525,20, 840,617,370,104 },
        new[] { 238,537,631,20, 238,621,631,20, 435,672,232,67 },
        new[] { 711,421,575,17, 711,500,575,17, 840,555,296,76 },
        new[] { 415,609,551,17, 415,665,551,17, 508,724,257,64 }
    };
    private readonly Label status = new ArtworkLabel();
    private readonly DownloadMeter current = new DownloadMeter("Current file");
    private readonly DownloadMeter overall = new DownloadMeter("Overall download");
    private readonly CrestButton start = new CrestButton();
    private readonly LauncherArtwork artwork;
    /// <summary>
    /// Shared by FormClosing, Run and ShowProgress and never reset, so once it is cancelled every
    /// later update stops and the window closes.
    /// </summary>
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    private readonly string root = Path.GetDirectoryName(Application.ExecutablePath);
    /// <summary>
    /// Set after a failed update so the start button reruns Run instead of starting the game.
    /// </summary>
    private bool failed;
    /// <summary>
    /// True while Run works; it blocks the start button and turns a user close into a cancellation
    /// request.
    /// </summary>
    private bool busy;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Cycles the theme on each normal launch by storing the index under the user's registry key.
    /// </summary>
    private static int NextTheme()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\LineageC4\Updater"))
        {
            // A missing, non-integer or out-of-range value gives 0; otherwise it advances and
            // wraps, e.g. saved 1 gives 2 and saved 4 gives 0.
            int theme = key.GetValue("Theme", -1) is int saved && saved >= 0 && saved < Themes.Length
                ? (saved + 1) % Themes.Length : 0;
            key.SetValue("Theme", theme);
            return theme;
        }
    }

    /// <summary>
    /// Maps a design-space rectangle to 1050x700 with integer division, e.g. 745,578,356,19 becomes
    /// 509,395,243,12.
    /// </summary>
    private static Rectangle ThemeBounds(int[] layout, int offset)
    {
        return new Rectangle(layout[offset] * 1050 / 1536, layout[offset + 1] * 700 / 1024,
            layout[offset + 2] * 1050 / 1536, layout[offset + 3] * 700 / 1024);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Set before any Engine network use in every mode.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Only the exact argument counts select verification; any other input falls through to the
        // preview or window modes.
        if ((args.Length == 1 && args[0] == "--verify-channel") || (args.Length == 2 && args[0] == "--verify-install-path"))
        {
            string result = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "verification.txt");
            try
            {
                using (var engine = new Engine(Path.GetDirectoryName(Application.ExecutablePath)))
                {
                    Engine.Manifest manifest = engine.ReadRelease(CancellationToken.None);
                    if (args.Length == 2)
                    {
                        string directory = Path.GetFullPath(args[1]);
                        // Before sampling, writes one real download into a uniquely named probe
                        // file in the target directory, then deletes it in finally even if the
                        // download fails.
                        InstallFiles.CheckPath(directory);
                        // Throws on an empty manifest, which the outer catch records as a failure.
                        Engine.Entry first = manifest.files.First();
                        string probePath = Path.Combine(directory, ".lineage-probe-" + Guid.NewGuid().ToString("N"));
                        try
                        {
                            InstallFiles.Replace(probePath, output =>
                                engine.Download(first, output, null, CancellationToken.None));
                        }
                        finally { File.Delete(probePath); }
                    }
                    // Picks small files (more than 0 and under 256 KiB), one per top-level folder,
                    // at most four, and downloads them into throwaway memory streams.
                    Engine.Entry[] downloaded = manifest.files
                        .Where(file => file.size > 0 && file.size < 256 * 1024)
                        .GroupBy(file => file.path.Split('/')[0])
                        .Select(group => group.First())
                        .Take(4)
                        .ToArray();
                    foreach (Engine.Entry file in downloaded)
                        using (var discard = new MemoryStream())
                            engine.Download(file, discard, null, CancellationToken.None);
                    // The summary, or the exception text on failure with exit code 1, always goes
                    // to verification.txt beside the executable.
                    InstallFiles.WriteText(result, "Verified release " + manifest.sequence +
                        ", files: " + manifest.files.Length + ", verified download samples: " + downloaded.Length);
                }
            }
            catch (Exception exception) { InstallFiles.WriteText(result, exception.ToString()); Environment.ExitCode = 1; }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length >= 1 && args[0] == "--preview")
        {
            // An unknown theme name gives -1 from IndexOf, which Math.Max turns into theme 0; with
            // no name theme 0 is used too.
            int previewTheme = args.Length >= 2 ? Array.IndexOf(Themes, args[1]) : 0;
            // The error look is drawn only when exactly three arguments are given.
            bool errorState = args.Length == 3 && args[2] == "error";
            try
            {
                // Preview mode never hooks Shown, so no update runs; the constructor sets sample
                // text and meter values instead.
                using (var preview = new Updater(true, Math.Max(0, previewTheme)))
                {
                    // Forces layout without showing the window, so the bounds are final before
                    // drawing.
                    preview.PerformAutoScale();
                    preview.PerformLayout();
                    if (errorState)
                    {
                        preview.start.Text = "Try again";
                        preview.start.Enabled = true;
                        preview.current.Value = preview.overall.Value = 0;
                        preview.status.Text = "Close Lineage II, then try again.";
                    }
                    // Draws the scene and then the overlay into an offscreen bitmap the size of
                    // the artwork, the same order the live window uses.
                    using (var bitmap = new Bitmap(preview.artwork.Width, preview.artwork.Height))
                    {
                        using (var graphics = Graphics.FromImage(bitmap))
                        {
                            preview.artwork.DrawScene(graphics);
                            preview.artwork.PaintOverlay(graphics);
                        }
                        bitmap.Save(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),
                            "Updater-preview-" + Themes[Math.Max(0, previewTheme)] + (errorState ? "-error" : "") + ".png"));
                    }
                }
            }
            catch (Exception exception)
            {
                // Preview failures go to a text file and exit code 1 because no window is shown.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview-error.txt"), exception.ToString());
                Environment.ExitCode = 1;
            }
            return;
        }
        bool created;
        // The Local prefix limits the mutex to the current session; created is true only for the
        // first instance, which then owns it.
        using (var instance = new Mutex(true, @"Local\LineageC4.Updater.Window", out created))
        {
            if (!created) return;
            try { Application.Run(new Updater(false, NextTheme())); }
            finally { instance.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Controls are first placed in design coordinates and scaled only after the window size is
    /// known.
    /// </summary>
    private Updater(bool preview, int theme)
    {
        artwork = new LauncherArtwork(Themes[theme]);
        var layout = Layouts[theme];
        Text = "Lineage C4 Updater";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(1050, 700);
        BackColor = LauncherArtwork.Ink;
        ForeColor = LauncherArtwork.Cream;
        // Automatic scaling is off because the code scales sizes and positions itself below.
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;

        artwork.Dock = DockStyle.Fill;
        status.BackColor = Color.Transparent;
        status.ForeColor = theme == 2 ? LauncherArtwork.Ink : Color.Wheat;
        status.Font = new Font("Segoe UI", 8f);
        status.TextAlign = ContentAlignment.MiddleCenter;
        status.AutoEllipsis = true;
        status.Text = "Checking the update channel…";

        var colors = new[] { Color.SkyBlue, Color.Peru, Color.OliveDrab, Color.YellowGreen, Color.MediumPurple };
        current.FillColor = overall.FillColor = colors[theme];
        current.LightTrack = overall.LightTrack = theme == 2;
        current.ShowInlinePercentage = overall.ShowInlinePercentage = theme != 0;
        current.Bounds = ThemeBounds(layout, 0); overall.Bounds = ThemeBounds(layout, 4); start.Bounds = ThemeBounds(layout, 8);
        // Status sits 3 pixels under the button across the meter's width; it is set before scaling
        // so it scales with the rest.
        status.SetBounds(current.Left, start.Bottom + 3, current.Width, 21);
        using (var stream = InstallFiles.Resource("GameCursor")) Cursor = new Cursor(stream);
        start.Cursor = Cursor; start.Enabled = false;
        artwork.Controls.AddRange(new Control[] { status, current, overall, start });
        // The controls stay hidden and are painted by PaintOverlay, so their own painting and
        // mouse handling never run.
        foreach (Control tracked in artwork.Controls) tracked.Visible = false;
        Controls.Add(artwork);
        using (Graphics graphics = CreateGraphics())
        {
            Screen monitor = Screen.PrimaryScreen;
            Rectangle usable = monitor.WorkingArea;
            // Takes the smaller of the DPI factor and the fit into the working area less 24
            // pixels, then 75% of it; at 96 DPI on a 1920x1040 area this is min(1, 1.806, 1.451) x
            // 0.75 = 0.75, a 787x525 client.
            float scale = Math.Min(graphics.DpiX / 96f, Math.Min((usable.Width - 24) / 1050f, (usable.Height - 24) / 700f)) * 0.75f;
            ClientSize = new Size((int)(1050 * scale), (int)(700 * scale));
            // Centres on the monitor's full bounds, not its working area.
            Location = new Point(monitor.Bounds.Left + (monitor.Bounds.Width - Width) / 2,
                monitor.Bounds.Top + (monitor.Bounds.Height - Height) / 2);
            foreach (Control tracked in artwork.Controls)
            {
                Rectangle b = tracked.Bounds;
                tracked.SetBounds((int)(b.X * scale), (int)(b.Y * scale), (int)(b.Width * scale), (int)(b.Height * scale));
            }
        }
        // Must follow the resize so the window shape matches the scaled client size.
        Region = artwork.MakeSilhouette(ClientSize);
        artwork.PaintOverlay = graphics =>
        {
            // Each hidden control is drawn at its own position through DrawAt, in the same order
            // as the list.
            DrawAt(graphics, current, current.DrawMeter); DrawAt(graphics, overall, overall.DrawMeter);
            DrawAt(graphics, start, start.DrawFace);
            // Theme 0 turns off inline percentages above, so the artwork draws the progress
            // caption instead.
            if (theme == 0)
                artwork.DrawProgressCaption(graphics, current.Bounds, overall.Bounds, current.Value, overall.Value);
            using (var brush = new SolidBrush(status.ForeColor))
            using (var centered = new StringFormat { Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap })
                graphics.DrawString(status.Text, status.Font, brush, status.Bounds, centered);
        };
        // Needed because hidden controls do not repaint themselves when their text changes.
        status.TextChanged += (sender, e) => artwork.Invalidate();
        start.TextChanged += (sender, e) => artwork.Invalidate();

        // Lets the form see Return before any control does.
        KeyPreview = true;
        KeyDown += async (sender, e) => { if (e.KeyCode == Keys.Return) await ActivateStart(); };
        // Clicks are matched against the button's bounds on the artwork because the hidden button
        // gets no mouse events.
        artwork.MouseClick += async (sender, e) =>
        {
            if (e.Button == MouseButtons.Left && start.Bounds.Contains(e.Location)) await ActivateStart();
        };
        artwork.MouseDown += (sender, e) =>
        {
            // A left press away from the button releases capture and passes a message to the
            // form's own handle.
            if (e.Button != MouseButtons.Left || start.Bounds.Contains(e.Location)) return;
            ReleaseCapture();
            SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
        };
        if (preview)
        {
            status.Text = "Downloading system / game files…"; current.Value = 720; overall.Value = 360;
        }
        else Shown += async (sender, e) => await Run();

        FormClosing += (sender, e) =>
        {
            // Only a user close while busy is stopped; it signals cancellation, and Run later
            // closes the form with busy cleared.
            if (!busy || e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            cancel.Cancel();
            status.Text = "Stopping safely…";
        };
    }

    /// <summary>
    /// Moves the origin to the control's top-left so its paint routine draws in local coordinates,
    /// then restores the state so later drawing is unaffected.
    /// </summary>
    private static void DrawAt(Graphics graphics, Control control, Action<Graphics> paint)
    {
        System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
        graphics.TranslateTransform(control.Left, control.Top);
        paint(graphics);
        graphics.Restore(state);
    }

    private async Task ActivateStart()
    {
        // Ignored while updating or while the button is disabled, which also covers Return
        // presses.
        if (busy || !start.Enabled) return;
        if (failed) { await Run(); return; }
        try
        {
            // Starts the game executable with the system folder as working directory and closes
            // the updater; any failure is shown as the status text.
            OpenFromDesktop(Path.Combine(root, "system", "L2.exe"), Path.Combine(root, "system"));
            Close();
        }
        catch (Exception exception) { status.Text = exception.Message; }
    }

    private static void OpenFromDesktop(string target, string directory)
    {
        // Throws IOException when the window lookup returns null; otherwise the document's
        // application opens the target with the verb "open".
        dynamic windows = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
        int window;
        dynamic desktop = windows.FindWindowSW(0, 0, 8, out window, 1);
        if (desktop == null) throw new IOException("Windows Desktop is unavailable. Open the game from the desktop shortcut.");
        desktop.Document.Application.ShellExecute(target, "", directory, "open", 1);
    }

    /// <summary>
    /// Resets the button and meters, so it serves both the first run and "Try again".
    /// </summary>
    private async Task Run()
    {
        busy = true; failed = false; start.Text = "Start"; start.Enabled = false;
        current.Value = overall.Value = 0;
        try
        {
            // Engine works on a thread-pool thread; its progress callback reaches the UI through
            // BeginInvoke.
            await Task.Run(() =>
            {
                using (var engine = new Engine(root))
                { engine.Update(ShowProgress, cancel.Token); }
            });
            // Runs back on the UI thread after the await; its errors go to the general handler
            // like update errors.
            CreateShortcut();
            // 1000 is the meters' full scale, matching ProgressValue.
            current.Value = overall.Value = 1000;
            status.Text = "Game files verified. Ready to play.";
            start.Enabled = true;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // busy is cleared before Close so FormClosing lets this close through.
            busy = false;
            Close();
        }
        catch (Exception exception)
        {
            // Errors after a cancel request, other than OperationCanceledException, also just
            // close the window.
            if (cancel.IsCancellationRequested)
            {
                busy = false;
                Close();
                return;
            }
            // The log is best effort; I/O and access errors are ignored so the message still
            // reaches the status line.
            try { InstallFiles.WriteText(Path.Combine(root, "Updater-error.txt"), exception.ToString()); }
            catch (IOException) { /* Preserve the user-readable launcher diagnosis. */ }
            catch (UnauthorizedAccessException) { }
            status.Text = exception.Message; status.AccessibleDescription = exception.Message;
            failed = true; start.Text = "Try again"; start.Enabled = true;
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Called from the worker; BeginInvoke queues the update on the UI thread without waiting.
    /// </summary>
    private void ShowProgress(string message, long file, long length, long total, long expected)
    {
        BeginInvoke(new Action(() =>
        {
            // Skips updates after cancel so "Stopping safely…" stays visible.
            if (cancel.IsCancellationRequested) return;
            status.Text = message;
            current.Value = ProgressValue(file, length);
            overall.Value = ProgressValue(total, expected);
        }));
    }

    /// <summary>
    /// Scales to 0..1000, e.g. 3 of 4 gives 750; values past the maximum clamp to 1000, and a zero
    /// or negative maximum gives 0 rather than dividing.
    /// </summary>
    private static int ProgressValue(long value, long maximum) =>
        maximum <= 0 ? 0 : (int)Math.Min(1000d, value * 1000d / maximum);
    /// <summary>
    /// Writes the icon next to the executable and puts a shortcut to this updater on the all-users
    /// desktop.
    /// </summary>
    private void CreateShortcut()
    {
        string icon = Path.Combine(root, "Lineage.ico");
        InstallFiles.Extract("LineageIcon", icon);
        string commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        string shortcut = Path.Combine(commonDesktop, "Lineage.lnk");
        InstallFiles.CheckPath(shortcut);
        // The shortcut is saved under a unique temporary name first and then swapped into place,
        // so an existing shortcut is replaced in one step.
        string temporary = Path.Combine(commonDesktop, "Lineage-" + Guid.NewGuid().ToString("N") + ".lnk");
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        dynamic link = null;
        try
        {
            link = shell.CreateShortcut(temporary);
            link.TargetPath = Application.ExecutablePath;
            link.WorkingDirectory = root;
            link.IconLocation = icon + ",0";
            link.Description = "Lineage II Chronicle 4";
            link.Save();
            if (File.Exists(shortcut)) File.Replace(temporary, shortcut, null);
            else File.Move(temporary, shortcut);
        }
        finally
        {
            // COM objects are released even if a step throws.
            if (link != null) Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
            // After a successful move or replace the temporary file is gone; this removes it only
            // when a step failed.
            File.Delete(temporary);
        }
    }
}
