/*
 * Builds one fixture that every test in the "channel" collection shares. The constructor writes a
 * game folder of 1000 files and a three-file patch under a fresh temp folder, publishes and signs
 * them into a channel folder with Publisher.Main, and starts the serve process, waiting until its
 * port accepts connections. Tests get empty install folders from NewFolder, read the signed
 * manifest back with Release, and launch the updater as a child process through Start or Run.
 * Parallel runs are switched off because RuleTests rewrites the shared channel.json. Dispose kills
 * the server before deleting the whole work folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("channel")]
public sealed class ChannelCollection : ICollectionFixture<Channel> { }

/// <summary>
/// A small game (1000 baseline files and a patch) published into a temp channel folder and served
/// by stubs/channel/serve at the updater's Channel URL for the whole run.
/// </summary>
public sealed class Channel : IDisposable
{
    internal const string ArchiveHash = "23e8e247ac73fe0f1a34ce6a95f51d29c6b54074123d41b59ca578c8f90d512b";
    /// <summary>
    /// This is the sequence that gets signed. JobTests expect it in .lineage-sequence, and
    /// RuleTests write 4 to provoke a rollback refusal.
    /// </summary>
    internal const long Sequence = 3;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each run gets its own work folder.
    /// </summary>
    internal readonly string Work = Path.Combine(Path.GetTempPath(), "lineage-tests-" + Guid.NewGuid().ToString("N"));
    internal readonly string Game, Patch, Folder;
    private readonly Process server;

    public Channel()
    {
        Game = Path.Combine(Work, "game");
        Patch = Path.Combine(Work, "patch");
        Folder = Path.Combine(Work, "channel");
        // Counting from 1 to 999 gives 999 maps, and L2.exe makes 1000 baseline files. With the
        // three patch files the release lists 1003, the count that VerifyChannelReportsTheRelease
        // expects.
        for (int i = 1; i < 1000; i++) Write(Game, "maps/m" + i + ".unr", "map " + i);
        Write(Game, "system/L2.exe", "game");
        Write(Patch, "system/l2.ini", "[Engine]");
        Write(Patch, "system/servername-e.dat", "servers");
        Write(Patch, "system/Option.ini", "[Video]");
        Assert.Equal(0, Publisher.Main(new[] { Game, Patch, Sequence.ToString(), ArchiveHash, Folder }));
        // The serve script is found by climbing four folders up from the test binaries' folder.
        string serve = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/channel/serve"));
        server = Process.Start(new ProcessStartInfo(serve, "\"" + Folder + "\"") { UseShellExecute = false });
        // Polls every 200 ms. The exception filter lets a SocketException escape once 30 s have
        // passed or the server has exited, so a dead server fails the fixture instead of looping
        // forever.
        for (var watch = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try { using (new TcpClient("127.0.0.1", 47443)) break; }
            catch (SocketException) when (watch.Elapsed.TotalSeconds < 30 && !server.HasExited) { }
        }
    }

    internal static void Write(string folder, string path, string text)
    {
        string file = Path.Combine(folder, path);
        // Parent folders are created first so nested paths such as "maps/m1.unr" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    internal string NewFolder()
    {
        // Each folder lies under Work, so Dispose removes it with everything else.
        string folder = Path.Combine(Work, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The manifest that the channel serves now, as the publisher signed it.</summary>
    internal Engine.Manifest Release()
    {
        var serializer = new JavaScriptSerializer { MaxJsonLength = 16 << 20 };
        // channel.json is an envelope of base64 payload and signature. The payload's UTF-8 JSON is
        // the manifest, read here without checking the signature.
        var envelope = serializer.Deserialize<Engine.Envelope>(File.ReadAllText(Path.Combine(Folder, "channel.json")));
        return serializer.Deserialize<Engine.Manifest>(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)));
    }

    /// <summary>Starts a copy of Updater.exe from folder, as Setup installs it there.</summary>
    internal static Process Start(string folder, string arguments)
    {
        string exe = Path.Combine(folder, "Updater.exe");
        // The assembly holding Engine is copied only when no Updater.exe exists yet, so later runs
        // in the same folder reuse the copy.
        if (!File.Exists(exe)) File.Copy(typeof(Engine).Assembly.Location, exe);
        return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false });
    }

    /// <summary>Runs Updater.exe from folder to its end and gives its exit code.</summary>
    internal static int Run(string folder, string arguments)
    {
        using (var process = Start(folder, arguments))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    public void Dispose()
    {
        // The server is stopped and awaited before the delete, so its process is gone when the
        // work folder is removed.
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Work, true);
    }
}
