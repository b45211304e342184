/*
 * Builds releases with Publisher's Zip, Manifest and Sign over the files beside the tests, passes
 * them to NativeRelease, and checks that each refusal is an IOException whose message is a fixed
 * code. Tests that stage folders or write the pointer first set XDG_DATA_HOME to a new empty
 * folder. The shared package is built once for the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// The rules of NativeRelease that the updater's jobs rest on, with releases that the publisher
// stand-in signs.
public class NativeReleaseTests
{
    /// <summary>
    /// The six named files zipped once and shared by every test; no test changes it.
    /// </summary>
    private static readonly byte[] Package = Publisher.Zip(Host.Release);

    /// <summary>
    /// The cast holds only for manifests made by Publisher.Manifest, whose files value is a
    /// Dictionary of strings, not for deserialized ones.
    /// </summary>
    private static Dictionary<string, string> Files(Dictionary<string, object> manifest) => (Dictionary<string, string>)manifest["files"];

    /// <summary>
    /// The manifest always lists the hashes of the files beside the tests, whatever package is
    /// passed; only the package hash follows the package.
    /// </summary>
    private static NativeRelease Release(byte[] package, string version = "1.0.0.0") => NativeRelease.Read(Publisher.Sign(Publisher.Manifest(version, package, Publisher.Files(Host.Release))));

    // The manifest of one envelope under the signature of another.
    internal static byte[] Forge(byte[] manifestOf, byte[] signatureOf)
    {
        var serializer = new JavaScriptSerializer();
        var manifest = (Dictionary<string, object>)serializer.DeserializeObject(Encoding.UTF8.GetString(manifestOf));
        var signature = (Dictionary<string, object>)serializer.DeserializeObject(Encoding.UTF8.GetString(signatureOf));
        // Both values stay base64 strings as they were, so the manifest bytes are exactly those
        // that were signed; only the signature comes from the other envelope.
        return Encoding.UTF8.GetBytes(serializer.Serialize(new { manifest = manifest["manifest"], signature = signature["signature"] }));
    }

    private static byte[] Zip(IEnumerable<string> names)
    {
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            foreach (string name in names)
            {
                // Bytes are read by file name alone, so a renamed entry such as
                // "../GarveDor.App.exe" still holds the real file and its hash still matches.
                byte[] bytes = File.ReadAllBytes(Path.Combine(Host.Release, Path.GetFileName(name)));
                using Stream entry = archive.CreateEntry(name).Open();
                entry.Write(bytes, 0, bytes.Length);
            }
        return output.ToArray();
    }

    [Fact]
    public void ReadRefusesAWrongSignatureAndAManifestNotBoundToItsVersionAndSixFiles()
    {
        // Both manifests have the same package and files and differ only in version, so the forged
        // one is refused only because its signature covers the other manifest.
        byte[] signed = Publisher.Sign(Publisher.Manifest("1.0.0.0", Package, Publisher.Files(Host.Release))), other = Publisher.Sign(Publisher.Manifest("1.0.1.0", Package, Publisher.Files(Host.Release)));
        Assert.Equal("release-signature", Assert.Throws<IOException>(() => NativeRelease.Read(Forge(signed, other))).Message);
        // Each changed manifest is signed; the missing file is replaced, so that six names remain.
        var changes = new (string, Action<Dictionary<string, object>>)[]
        {
            ("release-schema", manifest => manifest["schema"] = "1"),
            ("release-binding", manifest => manifest["packageUrl"] = "https://updates.example/downloads/windows/1.0.1.0.zip"),
            ("release-field", manifest => { Files(manifest).Remove("WebView2Loader.dll"); Files(manifest).Add("extra.dll", new string('0', 64)); }),
            ("release-shape", manifest => Files(manifest).Add("extra.dll", new string('0', 64)))
        };
        foreach (var (refusal, change) in changes)
        {
            var manifest = Publisher.Manifest("1.0.0.0", Package, Publisher.Files(Host.Release));
            change(manifest);
            // Each changed manifest gets a fresh, valid signature, so the refusal must come from
            // its content.
            Assert.Equal(refusal, Assert.Throws<IOException>(() => NativeRelease.Read(Publisher.Sign(manifest))).Message);
        }
    }

    [Fact]
    public void StageZipRefusesAPackageWithAnotherHashOrOtherEntriesThanTheSixNames()
    {
        // One extra zero byte is enough to make the package hash differ from the signed one.
        Assert.Equal("release-package-integrity", Assert.Throws<IOException>(() => Release(Package).StageZip(Package.Concat(new byte[] { 0 }).ToArray())).Message);
        // Seven entries: the six names plus a copy in a subfolder.
        byte[] extra = Zip(NativeRelease.Names.Concat(new[] { "copy/GarveDor.App.exe" }));
        Assert.Equal("release-entry-count", Assert.Throws<IOException>(() => Release(extra).StageZip(extra)).Message);
        // Still six entries with the right bytes, but one name points outside the folder.
        byte[] moved = Zip(NativeRelease.Names.Select(name => name == "GarveDor.App.exe" ? "../" + name : name));
        Assert.Equal("release-entry", Assert.Throws<IOException>(() => Release(moved).StageZip(moved)).Message);
    }

    [Fact]
    public void StageReusesAFolderThatVerifiesAndMovesACorruptOneAside()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Host.Fresh());
        NativeRelease release = Release(Package);
        string folder = release.StageZip(Package);
        // An extra file marks the folder, so the next assertion shows it was reused as it was, not
        // rebuilt.
        File.WriteAllText(Path.Combine(folder, "kept"), "");
        Assert.Equal(folder, release.StageZip(Package));
        Assert.True(File.Exists(Path.Combine(folder, "kept")));
        // One added space in one file makes the folder fail to verify.
        File.AppendAllText(Path.Combine(folder, "Microsoft.Web.WebView2.LICENSE.txt"), " ");
        // Staging again returns the same path, and VerifyDirectory below succeeds, so a good
        // folder was rebuilt in its place.
        Assert.Equal(folder, release.StageZip(Package));
        release.VerifyDirectory(folder);
        // Exactly one copy of the bad folder was moved aside under a "-corrupt-" name.
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(folder)!, Path.GetFileName(folder) + "-corrupt-*"));
    }

    [Fact]
    public void RememberMovesThePointerBackOnlyWhenTheNewerFolderNoLongerVerifies()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Host.Fresh());
        NativeRelease newer = Release(Package, "1.0.1.0"), older = Release(Package);
        string pointer = Path.Combine(NativeRelease.Root, "latest-release.json"), folder = newer.StageZip(Package);
        newer.Remember();
        // Remembering the older release after the newer one leaves the pointer on the newer
        // release.
        older.Remember();
        Assert.Equal(newer.Envelope, File.ReadAllBytes(pointer));
        // Deleting one file makes the newer folder fail to verify, and only then does the older
        // release take the pointer.
        File.Delete(Path.Combine(folder, "WebView2Loader.dll"));
        older.Remember();
        Assert.Equal(older.Envelope, File.ReadAllBytes(pointer));
    }

    [Fact]
    public void DownloadRefusesEveryOriginButTheUpdateServersDownloadsBeforeSending()
    {
        // Each address differs from an accepted one in one part: scheme, port, host, path, user
        // info, query or fragment.
        foreach (string address in new[] { "http://updates.example/downloads/a.json", "https://updates.example:8443/downloads/a.json",
            "https://updates.example.test/downloads/a.json", "https://updates.example/a.json", "https://user@updates.example/downloads/a.json",
            "https://updates.example/downloads/a.json?b", "https://updates.example/downloads/a.json#b" })
            Assert.Equal("release-origin", Assert.Throws<IOException>(() => NativeRelease.Download(address, 49152)).Message);
    }
}
