/*
 * Shows a small window for picking a folder, checks that folder, copies an embedded Updater
 * program into it and starts that program. Install checks the folder text, then calls
 * InstallFiles. InstallFiles refuses any path that passes through a link, and it writes each file
 * to a temporary file beside the target before swapping it into place. An error from any step
 * shows in a message box and leaves the window open for another try.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

/// <summary>Stages files beside their destination and atomically replaces them.</summary>
internal static class InstallFiles
{
    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null past the
    /// drive root, and throws if any existing component is a reparse point. Components that do not
    /// exist yet are skipped, so a folder that is still to be created passes.
    /// </summary>
    internal static void CheckPath(string path)
    {
        for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("A linked path is not supported: " + current);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// The temporary name adds a random GUID to the target's name, and CreateNew makes creation
    /// fail rather than reuse an existing file. Flush(true) pushes the data to disk before the
    /// swap. After a successful Replace or Move the temporary file is gone, so the finally delete
    /// has nothing to remove; after a failure it clears away the partial file.
    /// </summary>
    internal static void Replace(string path, Action<FileStream> write)
    {
        CheckPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(output);
                output.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            File.Delete(temp);
        }
    }

    /// <summary>
    /// GetManifestResourceStream returns null for an unknown name, and turning that into an
    /// IOException lets Install report it like any other failure.
    /// </summary>
    internal static Stream Resource(string name)
    {
        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream == null) throw new IOException("Missing embedded resource: " + name);
        return stream;
    }

    internal static void Extract(string name, string path)
    {
        Replace(path, output =>
        {
            using (Stream input = Resource(name))
                input.CopyTo(output);
        });
    }

    internal static void WriteText(string path, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Replace(path, output => output.Write(bytes, 0, bytes.Length));
    }
}

internal sealed class Setup : Form
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Setup());
    }

    private readonly TextBox directory = new TextBox();

    private Setup()
    {
        Text = "Install Lineage";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(502, 157);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Font;

        Label label = new Label { Text = "Installation folder", AutoSize = true, Location = new Point(18, 18) };
        // ProgramW6432 names the 64-bit Program Files folder even for a 32-bit process; where it
        // is unset, the ordinary Program Files folder is used.
        string programFiles = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        directory.Text = Path.Combine(programFiles, "Lineage");
        directory.SetBounds(18, 45, 358, 28);
        Button browse = new Button { Text = "Browse…" };
        browse.SetBounds(386, 43, 98, 29);
        browse.Click += (sender, e) =>
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = directory.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK) directory.Text = dialog.SelectedPath;
        };
        Button install = new Button { Text = "Install" };
        install.SetBounds(282, 104, 98, 33);
        install.Click += (sender, e) => Install();
        Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        cancel.SetBounds(386, 104, 98, 33);
        cancel.Click += (sender, e) => Close();
        AcceptButton = install;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { label, directory, browse, install, cancel });
    }

    private void Install()
    {
        try
        {
            string chosen = directory.Text.Trim();
            // Only drive-letter paths such as C:\Lineage pass; C:\ is too short, and UNC paths
            // fail the letter check.
            if (chosen.Length < 4 || !char.IsLetter(chosen[0]) || chosen[1] != ':' || chosen[2] != Path.DirectorySeparatorChar)
                throw new IOException("Choose a folder on a local drive.");
            // Normalising can shorten the path, so C:\a\.. becomes C: after trimming and is
            // rejected by the length check.
            string root = Path.GetFullPath(chosen).TrimEnd(Path.DirectorySeparatorChar);
            if (root.Length < 4 || new DriveInfo(Path.GetPathRoot(root)).DriveType != DriveType.Fixed)
                throw new IOException("Choose a folder on a fixed local drive.");
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Adding the separator matches C:\Windows\System32 but not a sibling such as
            // C:\WindowsApps.
            if (root.Equals(windows, StringComparison.OrdinalIgnoreCase) ||
                root.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Choose a folder outside the Windows system directory.");
            InstallFiles.CheckPath(root);
            Directory.CreateDirectory(root);

            string updater = Path.Combine(root, "Updater.exe");
            InstallFiles.Extract("Updater", updater);
            Process.Start(new ProcessStartInfo(updater) { WorkingDirectory = root, UseShellExecute = false });
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
