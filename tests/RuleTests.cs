/*
 * Checks that the engine refuses bad input with an exact IOException message. Refusal saves the
 * signed channel.json, lets a test publish an altered one, and runs ReadRelease on a fresh engine.
 * It always writes the saved bytes back, so later tests see the original release. The Theory
 * re-signs the served manifest after one change from the Changes table. The other tests break the
 * signature or the local sequence, corrupt a stored object, or run a process named like the game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>The engine's rules that the jobs rest on, each refused through a channel of its own.</summary>
[Collection("channel")]
public sealed class RuleTests
{
    private readonly Channel channel;

    public RuleTests(Channel channel) { this.channel = channel; }

    private string Published => Path.Combine(channel.Folder, "channel.json");

    /// <summary>Runs action on an engine for a new folder and gives the message it fails with.</summary>
    private string Failure(Action<Engine, string> action)
    {
        string folder = channel.NewFolder();
        using (var engine = new Engine(folder))
            return Assert.Throws<IOException>(() => action(engine, folder)).Message;
    }

    /// <summary>Serves what publish writes while ReadRelease runs, then restores the channel.</summary>
    private string Refusal(Action publish)
    {
        // The good bytes are restored in finally, even when publish or the assertion throws.
        byte[] good = File.ReadAllBytes(Published);
        try
        {
            publish();
            return Failure((engine, folder) => engine.ReadRelease());
        }
        finally { File.WriteAllBytes(Published, good); }
    }

    private static void Update(Engine engine) => engine.Update((message, file, length, total, expected) => { }, CancellationToken.None);

    /// <summary>
    /// The new entry reuses the first file's size and, unless a digest is given, its digest. Only
    /// the path or the digest then breaks a rule.
    /// </summary>
    private static void Add(Engine.Manifest release, string path, string sha256 = null) =>
        release.files = release.files.Concat(new[] { new Engine.Entry { path = path, sha256 = sha256 ?? release.files[0].sha256, size = release.files[0].size } }).ToArray();

    /// <summary>
    /// Keys match the rule names in the InlineData rows. "999 baseline entries" drops maps/m1.unr
    /// from 1000 entries. "paths differing in case" adds system/L2.INI beside the existing
    /// system/l2.ini.
    /// </summary>
    private static readonly Dictionary<string, Action<Engine.Manifest>> Changes = new Dictionary<string, Action<Engine.Manifest>>
    {
        { "another archive", release => release.archiveSha256 = new string('0', 64) },
        { "999 baseline entries", release => release.baseline = release.baseline.Where(x => x.path != "maps/m1.unr").ToArray() },
        { "no Option.ini", release => release.files = release.files.Where(x => x.path != "system/Option.ini").ToArray() },
        { "climbing path", release => Add(release, "system/../x") },
        { "device name", release => Add(release, "system/NUL.txt") },
        { "trailing dot", release => Add(release, "system/readme.") },
        { "upper-case digest", release => Add(release, "system/extra.dat", release.files[0].sha256.ToUpperInvariant()) },
        { "paths differing in case", release => Add(release, "system/L2.INI") },
    };

    [Theory]
    [InlineData("another archive", "The signed game file list is incomplete.")]
    [InlineData("999 baseline entries", "The signed game file list is incomplete.")]
    [InlineData("no Option.ini", "The update channel is missing required game files.")]
    [InlineData("climbing path", "Invalid signed file entry.")]
    [InlineData("device name", "Invalid signed file entry.")]
    [InlineData("trailing dot", "Invalid signed file entry.")]
    [InlineData("upper-case digest", "Invalid signed file entry.")]
    [InlineData("paths differing in case", "Invalid signed file entry.")]
    public void ReadReleaseRefuses(string rule, string message)
    {
        Assert.Equal(message, Refusal(() =>
        {
            var release = channel.Release();
            Changes[rule](release);
            // Re-signing keeps the signature valid, so only the changed rule can cause the
            // refusal.
            Publisher.Sign(release, channel.Folder);
        }));
    }

    [Fact]
    public void ReadReleaseRefusesASignatureThatDoesNotMatchThePayload()
    {
        Assert.Equal("Update channel signature is invalid.", Refusal(() =>
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 << 20 };
            var envelope = serializer.Deserialize<Engine.Envelope>(File.ReadAllText(Published));
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload));
            // Turns "sequence":3, into "sequence":4, in the payload but keeps the old signature.
            // The trailing comma makes only the sequence field match.
            envelope.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("\"sequence\":" + Channel.Sequence + ",", "\"sequence\":" + (Channel.Sequence + 1) + ",")));
            File.WriteAllText(Published, serializer.Serialize(envelope));
        }));
    }

    [Fact]
    public void UpdateRefusesARollback()
    {
        Assert.Equal("The server returned an older update.", Failure((engine, folder) =>
        {
            // A local marker of 4 is newer than the channel's 3, so the update counts as a
            // rollback.
            File.WriteAllText(Path.Combine(folder, ".lineage-sequence"), (Channel.Sequence + 1).ToString());
            Update(engine);
        }));
    }

    [Fact]
    public void UpdateRefusesWhileTheGameRuns()
    {
        // /bin/sleep is copied as an executable named L2 and run for 60 s. Update must refuse
        // while it lives, and the finally block kills it even when the assertion fails.
        string game = Path.Combine(channel.NewFolder(), "L2");
        File.Copy("/bin/sleep", game);
        using (var chmod = Process.Start("chmod", "+x \"" + game + "\"")) chmod.WaitForExit();
        using (var running = Process.Start(game, "60"))
        {
            try { Assert.Equal("Close Lineage II, then try again.", Failure((engine, folder) => Update(engine))); }
            finally { running.Kill(); }
        }
    }

    [Fact]
    public void ADownloadThatFailsItsDigestLeavesNoFile()
    {
        var ini = channel.Release().files.Single(x => x.path == "system/l2.ini");
        string stored = Path.Combine(channel.Folder, "patch-objects", ini.sha256);
        byte[] good = File.ReadAllBytes(stored);
        // The stored object for system/l2.ini gets different text, so its download no longer
        // matches the signed digest.
        File.WriteAllText(stored, "[Engene]");
        try
        {
            string folder = channel.NewFolder();
            using (var engine = new Engine(folder))
                Assert.Equal("Downloaded file failed verification: system/l2.ini", Assert.Throws<IOException>(() => Update(engine)).Message);
            // The pattern "l2.ini*" also catches leftovers with suffixes, so no partial file may
            // remain either.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "system"), "l2.ini*"));
        }
        finally { File.WriteAllBytes(stored, good); }
    }
}
