/*
 * Runs the updater's jobs end to end against the shared channel: an in-process Engine update, the
 * window started as its own process, the command-line verify and preview modes, and the updater
 * copy embedded in Setup.exe. Each test works in its own folder from NewFolder. AssertInstalled is
 * the common check that every baseline and patch file arrived byte for byte and that the sequence
 * marker matches the published release.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>One test a job, through the programs' own code.</summary>
[Collection("channel")]
public sealed class JobTests
{
    private readonly Channel channel;

    public JobTests(Channel channel) { this.channel = channel; }

    private void AssertInstalled(string folder)
    {
        // Each installed path is built by swapping the source prefix for folder, so
        // Game/maps/m1.unr is compared with folder/maps/m1.unr.
        foreach (string source in new[] { channel.Game, channel.Patch })
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(folder + file.Substring(source.Length)));
        // The marker must hold "3", the published sequence, as text.
        Assert.Equal(Channel.Sequence.ToString(), File.ReadAllText(Path.Combine(folder, ".lineage-sequence")));
    }

    [Fact]
    public void UpdateInstallsKeepsOptionsAndRestoresCorruptedFiles()
    {
        string folder = channel.NewFolder();
        using (var engine = new Engine(folder))
        {
            engine.Update((message, file, length, total, expected) => { }, CancellationToken.None);
            AssertInstalled(folder);
            // Option.ini is edited to show that user changes survive a second update. maps/m5.unr
            // gets another map's text, so its digest no longer matches and the second update must
            // restore "map 5".
            File.WriteAllText(Path.Combine(folder, "system/Option.ini"), "[Video] edited");
            File.WriteAllText(Path.Combine(folder, "maps/m5.unr"), "map 6");
            engine.Update((message, file, length, total, expected) => { }, CancellationToken.None);
        }
        Assert.Equal("[Video] edited", File.ReadAllText(Path.Combine(folder, "system/Option.ini")));
        Assert.Equal("map 5", File.ReadAllText(Path.Combine(folder, "maps/m5.unr")));
    }

    [Fact]
    public void WindowUpdatesItsFolderAndRotatesTheTheme()
    {
        // The theme is stored as 4 before the window starts. The test expects the window to have
        // rotated it to 0 by the time the process is killed.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\LineageC4\Updater")) key.SetValue("Theme", 4);
        string folder = channel.NewFolder();
        using (var window = Channel.Start(folder, ""))
        {
            try
            {
                string sequence = Path.Combine(folder, ".lineage-sequence");
                // Waits up to 600 polls of 100 ms, about a minute, for the sequence marker. If it
                // never appears, AssertInstalled fails.
                for (int i = 0; i < 600 && !File.Exists(sequence); i++) Thread.Sleep(100);
                AssertInstalled(folder);
            }
            finally { window.Kill(); }
        }
        // The value is read after the window is killed, so it holds whatever the window wrote
        // during its run.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\LineageC4\Updater")) Assert.Equal(0, key.GetValue("Theme"));
    }

    [Fact]
    public void VerifyChannelReportsTheRelease()
    {
        string folder = channel.NewFolder();
        // 1003 is the fixture's 1000 baseline files plus 3 patch files.
        Assert.Equal(0, Channel.Run(folder, "--verify-channel"));
        Assert.Equal("Verified release " + Channel.Sequence + ", files: 1003, verified download samples: 2",
            File.ReadAllText(Path.Combine(folder, "verification.txt")));
    }

    [Fact]
    public void VerifyInstallPathLeavesNothingAndRefusesALink()
    {
        string folder = channel.NewFolder(), target = channel.NewFolder();
        // Verifying a plain folder must succeed and leave nothing behind in the target.
        Assert.Equal(0, Channel.Run(folder, "--verify-install-path \"" + target + "\""));
        Assert.Empty(Directory.GetFileSystemEntries(target));
        string link = Path.Combine(channel.Work, "link-" + Guid.NewGuid().ToString("N"));
        // ln -s makes a symbolic link to the verified target. The same check must then fail with
        // exit code 1 and name the link in verification.txt.
        using (var ln = System.Diagnostics.Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")) ln.WaitForExit();
        Assert.Equal(1, Channel.Run(folder, "--verify-install-path \"" + link + "\""));
        Assert.Contains("A linked path is not supported", File.ReadAllText(Path.Combine(folder, "verification.txt")));
    }

    [Fact]
    public void PreviewDrawsTheThemeAndFallsBackToHuman()
    {
        string folder = channel.NewFolder();
        // The preview file is named after theme and state. An unknown theme such as Goblin falls
        // back to Human, and its file has no state suffix.
        Assert.Equal(0, Channel.Run(folder, "--preview Orc error"));
        using (var image = new Bitmap(Path.Combine(folder, "Updater-preview-Orc-error.png"))) Assert.True(image.Width > 0);
        Assert.Equal(0, Channel.Run(folder, "--preview Goblin"));
        Assert.True(File.Exists(Path.Combine(folder, "Updater-preview-Human.png")));
    }

    [Fact]
    public void SetupCarriesTheBuiltUpdaterAndCancelCloses()
    {
        // Setup.exe is loaded from the test output folder. Its "Updater" resource must equal the
        // very assembly these tests exercise.
        var setup = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"));
        using (var resource = setup.GetManifestResourceStream("Updater"))
        using (var bytes = new MemoryStream())
        {
            resource.CopyTo(bytes);
            Assert.Equal(File.ReadAllBytes(typeof(Engine).Assembly.Location), bytes.ToArray());
        }
        // Setup runs as the main form, not a modal dialog, so Cancel and Escape must close it themselves.
        var form = (Form)Activator.CreateInstance(setup.GetType("Setup"), true);
        form.Show();
        ((Button)form.CancelButton).PerformClick();
        // DoEvents runs the pending close so the form is disposed before the assertion.
        Application.DoEvents();
        Assert.True(form.IsDisposed);
    }
}
