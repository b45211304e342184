/*
 * Picks the newest verified release of the desktop app and starts it. Main first checks the
 * release folder it runs from against that folder's signed release.json. Unless --run-local is
 * given, it then weighs two other sources: the release recorded in latest-release.json under the
 * install root, and a signed index fetched over HTTPS, staging a newer package into Releases when
 * one appears. A release is accepted only when its RSA-signed manifest verifies and every file in
 * Names matches the manifest's SHA-256. The chosen release is recorded as the latest under a named
 * mutex and given a desktop shortcut, and its status goes to last-update.json; the app is then
 * either signalled through named events or launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Instances come only from Read, so every one holds a manifest whose signature has passed;
/// Identity is the SHA-256 of the exact manifest bytes.
/// </summary>
internal sealed class NativeRelease {
    internal const string IndexUrl = "https://updates.example/downloads/tv-windows-update.json";
    internal readonly byte[] Envelope;
    internal readonly Version Version;
    internal readonly string VersionText;
    internal readonly string PackageUrl;
    internal readonly string PackageHash;
    internal readonly string Identity;
    internal readonly Dictionary<string, string> Hashes;
    /// <summary>
    /// Read, StageZip, Stage and VerifyDirectory all count or iterate against this list, so every
    /// manifest and package must carry exactly these files.
    /// </summary>
    internal static readonly string[] Names = new string[] {
        "GarveDor.App.exe",
        "GarveDor.Updater.exe",
        "Microsoft.Web.WebView2.Core.dll",
        "Microsoft.Web.WebView2.WinForms.dll",
        "WebView2Loader.dll",
        "Microsoft.Web.WebView2.LICENSE.txt"
    };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(IntPtr handle, StringBuilder path, uint size, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string source, string destination, uint flags);

    internal static string Root {
        get {
            DirectoryInfo release = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            if (release.Parent != null && release.Parent.Name == "Releases" && release.Parent.Parent != null) return release.Parent.Parent.FullName;
            string anchorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarveDor", "Desktop");
            Directory.CreateDirectory(anchorPath);
            using (FileStream anchor = new FileStream(Path.Combine(anchorPath, ".root-anchor"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) {
                StringBuilder final = new StringBuilder(32768);
                uint count = GetFinalPathNameByHandle(anchor.SafeFileHandle.DangerousGetHandle(), final, (uint)final.Capacity, 0);
                // A zero result means the call failed, and a result at or above the buffer size
                // means the path did not fit; both abort.
                if (count == 0 || count >= final.Capacity) throw new IOException("install-root");
                string path = final.ToString();
                // The handle-based path comes back with the \\?\ prefix, which is stripped so it
                // can be compared and combined with ordinary paths.
                if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path.Substring(4);
                return Path.GetDirectoryName(path);
            }
        }
    }

    internal string DirectoryPath {
        // The first 16 hex characters of the manifest hash are appended, so two different
        // manifests carrying the same version text stage into different folders.
        get { return Path.Combine(Root, "Releases", VersionText + "-" + Identity.Substring(0, 16)); }
    }

    private NativeRelease(byte[] envelope, Version version, string text, string packageUrl, string packageHash, Dictionary<string, string> hashes, byte[] manifest) {
        Envelope = envelope;
        Version = version;
        VersionText = text;
        PackageUrl = packageUrl;
        PackageHash = packageHash;
        Hashes = hashes;
        Identity = Hash(manifest);
    }

    internal static byte[] Resource(string name) {
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            if (input == null) throw new IOException("missing-resource");
            using (MemoryStream output = new MemoryStream()) {
                input.CopyTo(output);
                return output.ToArray();
            }
        }
    }

    internal static string Hash(byte[] bytes) {
        // The output is 64 lowercase hex characters, which is the same form Read demands of
        // manifest hashes, so plain string comparison works.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// An exact field count makes any extra or missing key reject the whole document.
    /// </summary>
    private static Dictionary<string, object> Obj(object value, int fields) {
        var result = value as Dictionary<string, object>;
        if (result == null || result.Count != fields) throw new IOException("release-shape");
        return result;
    }

    private static string Text(Dictionary<string, object> o, string name) {
        object value;
        if (!o.TryGetValue(name, out value) || !(value is string)) throw new IOException("release-field");
        return (string)value;
    }

    internal static NativeRelease Read(byte[] envelope) {
        // Sizes are capped before parsing, and the strict UTF-8 decoder throws on invalid byte
        // sequences instead of substituting characters.
        if (envelope.Length > 49152) throw new IOException("release-size");
        var serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 49152;
        var outer = Obj(serializer.DeserializeObject(new UTF8Encoding(false, true).GetString(envelope)), 2);
        byte[] manifest = Convert.FromBase64String(Text(outer, "manifest"));
        byte[] signature = Convert.FromBase64String(Text(outer, "signature"));
        // A 384-byte signature is what a 3072-bit RSA key produces; any other length fails before
        // verification.
        if (manifest.Length > 16384 || signature.Length != 384) throw new IOException("release-signature-size");
        using (var key = new RSACryptoServiceProvider()) {
            // The public key comes from an embedded resource and is not persisted into the
            // machine's key store.
            key.PersistKeyInCsp = false;
            key.FromXmlString(Encoding.UTF8.GetString(Resource("velmelio.update-key")));
            // The inner manifest is parsed only after the signature over its exact bytes has
            // verified.
            if (!key.VerifyData(manifest, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("release-signature");
        }
        // The manifest must have exactly five fields: schema, version, packageUrl, packageSha256
        // and files.
        var inner = Obj(serializer.DeserializeObject(new UTF8Encoding(false, true).GetString(manifest)), 5);
        object schema;
        // Only a value the serializer returns as the integer 1 passes; a string "1" is rejected.
        if (!inner.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 1) throw new IOException("release-schema");
        string versionText = Text(inner, "version"), packageUrl = Text(inner, "packageUrl"), packageHash = Text(inner, "packageSha256");
        Version version;
        if (!Regex.IsMatch(versionText, @"^[0-9]{1,5}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,4}$") || !Version.TryParse(versionText, out version) || packageUrl != "https://updates.example/downloads/windows/" + versionText + ".zip" || !Regex.IsMatch(packageHash, "^[a-f0-9]{64}$")) throw new IOException("release-binding");
        object filesValue;
        if (!inner.TryGetValue("files", out filesValue)) throw new IOException("release-files");
        // Exactly Names.Length entries, each looked up by name below, means no unknown file names
        // can appear.
        var fileValues = Obj(filesValue, Names.Length);
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string name in Names) {
            string item = Text(fileValues, name);
            if (!Regex.IsMatch(item, "^[a-f0-9]{64}$")) throw new IOException("release-hash");
            hashes.Add(name, item);
        }
        return new NativeRelease(envelope, version, versionText, packageUrl, packageHash, hashes, manifest);
    }

    /// <summary>
    /// Throws on the first missing, oversized (over 8 MiB) or mismatching file; files not in Names,
    /// such as release.json, are ignored.
    /// </summary>
    internal void VerifyDirectory(string directory) {
        foreach (string name in Names) {
            string path = Path.Combine(directory, name);
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > 8388608 || Hash(File.ReadAllBytes(path)) != Hashes[name]) throw new IOException("release-file-integrity");
        }
    }

    internal static byte[] Download(string address, int maxBytes) {
        Uri uri;
        // Only absolute https URLs on the update host's default port, with no user info, query or
        // fragment and a path under /downloads/, are fetched.
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "updates.example" || !uri.IsDefaultPort || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal)) throw new IOException("release-origin");
        // This setting is process-wide and limits every later connection to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(uri);
        // With redirects off, a 3xx answer fails the status check below.
        request.AllowAutoRedirect = false;
        request.Timeout = 4000;
        request.ReadWriteTimeout = 4000;
        request.UserAgent = "GarveDor-Updater/1";
        request.UseDefaultCredentials = false;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        var timer = Stopwatch.StartNew();
        using (var response = (HttpWebResponse)request.GetResponse()) {
            // An unknown length (-1) passes here; the limit is then enforced while reading.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maxBytes) throw new IOException("release-response");
            using (Stream input = response.GetResponseStream()) using (var output = new MemoryStream()) {
                var buffer = new byte[16384];
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                    // The 15-second overall cap complements the 4-second per-call timeouts, but it
                    // is checked only when a chunk arrives.
                    if (timer.ElapsedMilliseconds > 15000 || output.Length + count > maxBytes) throw new IOException("release-download-size");
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }
    }

    internal string StageZip(byte[] zip) {
        // The whole package must match the signed hash before it is opened at all.
        if (zip.Length > 16777216 || Hash(zip) != PackageHash) throw new IOException("release-package-integrity");
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read)) {
            if (archive.Entries.Count != Names.Length) throw new IOException("release-entry-count");
            foreach (ZipArchiveEntry entry in archive.Entries) {
                // Entry names must match Names exactly, so nested paths, duplicates and unknown
                // names are rejected. The declared length is only a first check.
                if (!Hashes.ContainsKey(entry.FullName) || files.ContainsKey(entry.FullName) || entry.Length > 8388608) throw new IOException("release-entry");
                using (Stream input = entry.Open()) using (var output = new MemoryStream()) {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        total += read;
                        // Actual decompressed bytes are counted: at most 8 MiB per entry and 16
                        // MiB across the archive.
                        if (output.Length + read > 8388608 || total > 16777216) throw new IOException("release-expanded-size");
                        output.Write(buffer, 0, read);
                    }
                    byte[] value = output.ToArray();
                    if (Hash(value) != Hashes[entry.FullName]) throw new IOException("release-entry-integrity");
                    files.Add(entry.FullName, value);
                }
            }
        }
        return Stage(files);
    }

    /// <summary>
    /// Stage re-checks count, size and hashes itself, so callers passing files directly get the
    /// same checks as StageZip.
    /// </summary>
    internal string Stage(Dictionary<string, byte[]> files) {
        if (files.Count != Names.Length) throw new IOException("release-file-count");
        foreach (string name in Names) if (!files.ContainsKey(name) || files[name].Length > 8388608 || Hash(files[name]) != Hashes[name]) throw new IOException("release-file-integrity");
        string destination = DirectoryPath, parent = Path.GetDirectoryName(destination);
        Directory.CreateDirectory(parent);
        // An existing folder for this identity is reused if intact. A damaged one is renamed aside
        // with a random suffix rather than deleted.
        if (Directory.Exists(destination)) {
            try { VerifyDirectory(destination); return destination; }
            catch (IOException) { Directory.Move(destination, destination + "-corrupt-" + Guid.NewGuid().ToString("N")); }
        }
        // Files go into a randomly named sibling folder, are verified there, and only then renamed
        // into place, so the destination name appears only with a complete set.
        string staging = Path.Combine(parent, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        foreach (string name in Names) File.WriteAllBytes(Path.Combine(staging, name), files[name]);
        // release.json is written alongside so Local can later re-verify the folder from its own
        // signed envelope.
        File.WriteAllBytes(Path.Combine(staging, "release.json"), Envelope);
        VerifyDirectory(staging);
        Directory.Move(staging, destination);
        return destination;
    }

    internal void Remember() {
        // The named mutex serializes pointer updates across processes. After 3 seconds without it
        // the method returns without writing, and an abandoned mutex counts as acquired.
        using (var mutex = new Mutex(false, "Local\\GarveDor.Desktop.ReleasePointer")) {
            bool owned = false;
            try {
                try { owned = mutex.WaitOne(3000); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) return;
                Directory.CreateDirectory(Root);
                string pointer = Path.Combine(Root, "latest-release.json");
                // The existing pointer survives only if it parses, its folder verifies and its
                // version is strictly higher; an equal version, or any error while reading it,
                // leads to an overwrite.
                if (File.Exists(pointer)) {
                    try {
                        var existing = Read(File.ReadAllBytes(pointer));
                        existing.VerifyDirectory(existing.DirectoryPath);
                        if (existing.Version > Version) return;
                    } catch {}
                }
                string temporary = pointer + "." + Guid.NewGuid().ToString("N");
                // The envelope goes to a temporary file, then flags 9 (replace existing plus write
                // through) swap it over the pointer in one move, so readers see either the old or
                // the new file.
                File.WriteAllBytes(temporary, Envelope);
                if (!MoveFileEx(temporary, pointer, 9)) throw new IOException("release-pointer-write");
            } finally {
                if (owned) mutex.ReleaseMutex();
            }
        }
    }

    internal static NativeRelease Local(string directory) {
        // The folder's own release.json supplies the hashes its files are checked against.
        var release = Read(File.ReadAllBytes(Path.Combine(directory, "release.json")));
        release.VerifyDirectory(directory);
        return release;
    }

    private static object Member(object o, string name, BindingFlags flags, params object[] args) {
        // COM members are reached by late binding through reflection instead of a typed interop
        // interface.
        return o.GetType().InvokeMember(name, flags, null, o, args);
    }

    internal void Shortcut(string directory) {
        // This check runs outside the try, so a damaged folder throws to the caller; every failure
        // after it is swallowed.
        VerifyDirectory(directory);
        object shell = null, shortcut = null;
        try {
            Type type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) return;
            shell = Activator.CreateInstance(type);
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "보삼티비 앱.lnk");
            // The shortcut targets the updater inside the release folder, so each launch from it
            // goes through the update check first.
            string target = Path.Combine(directory, "GarveDor.Updater.exe");
            shortcut = Member(shell, "CreateShortcut", BindingFlags.InvokeMethod, path);
            string previous = Member(shortcut, "TargetPath", BindingFlags.GetProperty) as string;
            // An existing shortcut is backed up only when it points somewhere other than this
            // target and outside Root, i.e. one not already created here.
            if (File.Exists(path) && !string.Equals(previous, target, StringComparison.OrdinalIgnoreCase) && !(previous ?? "").StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                string preserve = Path.Combine(Root, "ShortcutBackups");
                Directory.CreateDirectory(preserve);
                File.Copy(path, Path.Combine(preserve, Guid.NewGuid().ToString("N") + ".lnk"));
            }
            Member(shortcut, "TargetPath", BindingFlags.SetProperty, target);
            Member(shortcut, "Arguments", BindingFlags.SetProperty, "");
            Member(shortcut, "WorkingDirectory", BindingFlags.SetProperty, directory);
            Member(shortcut, "IconLocation", BindingFlags.SetProperty, Path.Combine(directory, "GarveDor.App.exe") + ",0");
            Member(shortcut, "Description", BindingFlags.SetProperty, "보삼티비 앱 · 자동 업데이트");
            Member(shortcut, "Save", BindingFlags.InvokeMethod);
        } catch {}
        finally {
            if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }
}

internal static class Updater {
    private static bool Signal(string name) {
        // Returns false when no process has created the named event, meaning nothing is listening.
        try { using (var evt = EventWaitHandle.OpenExisting(@"Local\GarveDor.Desktop." + name)) { evt.Set(); return true; } } catch (WaitHandleCannotBeOpenedException) { return false; }
    }

    private static bool Running() {
        // The app instance is detected by the existence of its named mutex; the handle is closed
        // right away.
        Mutex mutex; if (Mutex.TryOpenExisting(@"Local\GarveDor.Desktop.Instance", out mutex)) { mutex.Dispose(); return true; } return false;
    }
    private static void Launch(string file, string args) {
        Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = Path.GetDirectoryName(file), UseShellExecute = true });
    }

    [STAThread]
    private static void Main(string[] args) {
        bool check = Array.IndexOf(args, "--check-only") >= 0;
        bool runLocal = Array.IndexOf(args, "--run-local") >= 0;
        bool restart = Array.IndexOf(args, "--restart") >= 0;
        string local = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        NativeRelease localRelease = null;
        // If the running folder fails verification, the user is told unless this is a check-only
        // run, and nothing else happens.
        try {
            localRelease = NativeRelease.Local(local);
        } catch {
            if (!check) MessageBox.Show("앱 파일을 확인하지 못했어요. 다시 다운로드해 주세요.", "보삼티비");
            return;
        }
        NativeRelease selected = localRelease;
        bool networkChecked = false;
        if (!runLocal) {
            try {
                var pointer = NativeRelease.Read(File.ReadAllBytes(Path.Combine(NativeRelease.Root, "latest-release.json")));
                pointer.VerifyDirectory(pointer.DirectoryPath);
                // The recorded latest release replaces the local one only if its folder verifies
                // and its version is higher.
                if (pointer.Version > selected.Version) selected = pointer;
            } catch {}
            try {
                var remote = NativeRelease.Read(NativeRelease.Download(NativeRelease.IndexUrl, 49152));
                // Set only once the index has downloaded and verified; it later separates
                // UpdateCurrent from UpdateUnavailable.
                networkChecked = true;
                if (remote.Version > selected.Version) {
                    byte[] package = NativeRelease.Download(remote.PackageUrl, 16777216);
                    // A failed download or staging throws before selected changes, leaving the
                    // previous choice.
                    remote.StageZip(package);
                    selected = remote;
                }
            } catch {}
        }
        // The local release runs from its own folder; the others use their computed Releases
        // folder.
        string target = object.ReferenceEquals(selected, localRelease) ? local : selected.DirectoryPath;
        try {
            selected.VerifyDirectory(target);
            selected.Remember();
            selected.Shortcut(target);
        } catch { selected = localRelease; target = local; }
        try {
            // Status output is written on a best-effort basis; failures are ignored.
            File.WriteAllText(Path.Combine(NativeRelease.Root, "last-update.json"), new JavaScriptSerializer().Serialize(new {
                current = localRelease.VersionText, latest = selected.VersionText, hasUpdate = selected.Version > localRelease.Version, fileHash = selected.Hashes["GarveDor.App.exe"], manual = check, checkedAt = DateTime.UtcNow.ToString("o")
            }));
        } catch {}
        // A check-only run never launches anything; it reports through one of three named events.
        if (check) Signal(selected.Version > localRelease.Version ? "UpdateReady" : (networkChecked ? "UpdateCurrent" : "UpdateUnavailable"));
        else {
            // On restart the running app is asked to quit. Acquiring its instance mutex within 8
            // seconds shows the holder has let go; otherwise the existing window is shown instead.
            if (restart && Running()) {
                Signal("Quit");
                Mutex old;
                if (Mutex.TryOpenExisting(@"Local\GarveDor.Desktop.Instance", out old)) using (old) {
                    bool exited = false; try { exited = old.WaitOne(8000); } catch (AbandonedMutexException) { exited = true; }
                    if (!exited) { Signal("Show"); return; }
                    // WaitOne took ownership, so it is released before the new launch creates the
                    // mutex again.
                    old.ReleaseMutex();
                }
            }
            // If an instance is still running, it is told about a newer release and brought
            // forward instead of starting a second copy.
            if (Running()) { if (selected.Version > localRelease.Version) Signal("UpdateReady"); Signal("Show"); return; }
            // If this updater's bytes differ from the selected release's updater, that updater is
            // started with --run-local so it launches its own app without repeating the update
            // check; otherwise the app starts directly.
            if (NativeRelease.Hash(File.ReadAllBytes(Assembly.GetExecutingAssembly().Location)) != selected.Hashes["GarveDor.Updater.exe"])
                Launch(Path.Combine(target, "GarveDor.Updater.exe"), "--run-local");
            else Launch(Path.Combine(target, "GarveDor.App.exe"), "");
        }
    }
}
