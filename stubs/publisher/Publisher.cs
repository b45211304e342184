// Stand-in for the publisher's release step, which this project does not have: it holds the
// private half of the update key (update-key.private.xml) and signs releases in the form that
// NativeRelease.Read verifies. Usage: Publisher <folder> <version> [<server folder>]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class Publisher {
    private static int Main(string[] args) {
        if (args.Length < 2 || args.Length > 3) {
            Console.Error.WriteLine("usage: Publisher <folder> <version> [<server folder>]");
            return 2;
        }
        Publish(args[0], args[1], args.Length == 3 ? args[2] : null);
        return 0;
    }

    // Signs the six files of the folder as the given version and writes the envelope as the
    // folder's release.json; with a server folder, also the zip and the index the server serves.
    internal static byte[] Publish(string folder, string version, string server) {
        byte[] zip = Zip(folder);
        byte[] envelope = Sign(Manifest(version, zip, Files(folder)));
        File.WriteAllBytes(Path.Combine(folder, "release.json"), envelope);
        if (server != null) {
            string downloads = Path.Combine(server, "downloads");
            Directory.CreateDirectory(Path.Combine(downloads, "windows"));
            File.WriteAllBytes(Path.Combine(downloads, "windows", version + ".zip"), zip);
            File.WriteAllBytes(Path.Combine(downloads, "tv-windows-update.json"), envelope);
        }
        return envelope;
    }

    internal static byte[] Zip(string folder) {
        using (var output = new MemoryStream()) {
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create)) {
                foreach (string name in NativeRelease.Names) {
                    using (Stream entry = archive.CreateEntry(name).Open()) {
                        byte[] bytes = File.ReadAllBytes(Path.Combine(folder, name));
                        entry.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            return output.ToArray();
        }
    }

    internal static Dictionary<string, string> Files(string folder) {
        var files = new Dictionary<string, string>();
        foreach (string name in NativeRelease.Names) files.Add(name, NativeRelease.Hash(File.ReadAllBytes(Path.Combine(folder, name))));
        return files;
    }

    internal static Dictionary<string, object> Manifest(string version, byte[] zip, Dictionary<string, string> files) {
        return new Dictionary<string, object> {
            { "schema", 1 },
            { "version", version },
            { "packageUrl", "https://updates.example/downloads/windows/" + version + ".zip" },
            { "packageSha256", NativeRelease.Hash(zip) },
            { "files", files }
        };
    }

    // The envelope: the manifest's JSON and its SHA-256 RSA signature, both base64.
    internal static byte[] Sign(object manifest) {
        byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
        using (var key = new RSACryptoServiceProvider()) {
            key.PersistKeyInCsp = false;
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("update-key.private"))) key.FromXmlString(reader.ReadToEnd());
            byte[] signature = key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"));
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { manifest = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) }));
        }
    }
}
