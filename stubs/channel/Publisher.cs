// Stand-in for the update channel: publishes a baseline folder and a patch folder as the signed
// channel.json and the patch-objects/<sha256> files that the updater's Engine reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class Publisher
{
    public static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: publish BASELINE_DIR PATCH_DIR SEQUENCE ARCHIVE_SHA256 CHANNEL_DIR");
            return 2;
        }
        Sign(new Dictionary<string, object>
        {
            { "schema", 1 },
            { "sequence", long.Parse(args[2]) },
            { "archiveSha256", args[3] },
            { "baseline", Entries(args[0], args[4]) },
            { "files", Entries(args[1], args[4]) }
        }, args[4]);
        return 0;
    }

    /// <summary>An entry for each file below the folder, whose bytes are copied to patch-objects.</summary>
    private static List<object> Entries(string folder, string channel)
    {
        string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string objects = Path.Combine(channel, "patch-objects");
        Directory.CreateDirectory(objects);
        var entries = new List<object>();
        foreach (string file in Directory.GetFiles(full, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
        {
            string sha256;
            using (var stream = File.OpenRead(file))
            using (var digest = SHA256.Create())
                sha256 = BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            File.Copy(file, Path.Combine(objects, sha256), true);
            entries.Add(new { path = file.Substring(full.Length).Replace(Path.DirectorySeparatorChar, '/'), sha256, size = new FileInfo(file).Length });
        }
        return entries;
    }

    /// <summary>Signs any manifest with the stand-in's private key and writes CHANNEL_DIR/channel.json.</summary>
    public static void Sign(object manifest, string channel)
    {
        var serializer = new JavaScriptSerializer { MaxJsonLength = 16 << 20 };
        byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(manifest));
        string key;
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PrivateKey")))
            key = reader.ReadToEnd();
        byte[] signature;
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            // The key file opens with a comment that FromXmlString does not read.
            rsa.FromXmlString(key.Substring(key.IndexOf("<RSAKeyValue>", StringComparison.Ordinal)));
            signature = rsa.SignData(payload, "SHA256");
        }
        Directory.CreateDirectory(channel);
        File.WriteAllText(Path.Combine(channel, "channel.json"), serializer.Serialize(new
        {
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(signature)
        }));
    }
}
