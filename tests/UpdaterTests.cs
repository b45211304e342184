/*
 * Tests that drive the updater as a separate process and check only what it leaves behind. Install
 * copies the six release files into a fresh folder and signs them through Publisher.Publish, and
 * with serve it also replaces the server folder with that release's zip and index. Each test then
 * runs the installed GarveDor.Updater.exe against its own home folder. It checks the staged
 * release folder, the latest-release.json pointer, the last-update.json record and which
 * GarveDor.App.exe Host reports as launched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

// The updater's jobs, run as a process from an installed release against the update server
// (stubs/update-server), which serves the folder below.
public class UpdaterTests
{
    private const string Server = "/srv/updates.example";
    private static readonly string Index = Path.Combine(Server, "downloads", "tv-windows-update.json");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty home folder.
    /// </summary>
    private readonly string home = Host.Fresh();
    private string Root => Path.Combine(home, ".local", "share", "GarveDor", "Desktop");

    // A copy of the release's six files, one of them changed if named, signed as version: an
    // installed release, or with serve the one that the server offers.
    private static string Install(string version, bool serve = false, string? changed = null)
    {
        string folder = Host.Fresh();
        foreach (string name in NativeRelease.Names) File.Copy(Path.Combine(Host.Release, name), Path.Combine(folder, name));
        // Appending one NUL byte changes the file's hash, so the signed release differs from the
        // copy in Host.Release.
        if (changed != null) File.AppendAllText(Path.Combine(folder, changed), "\0");
        // The old server folder is removed first, so the index and zip on offer come only from
        // this publish.
        if (serve && Directory.Exists(Server)) Directory.Delete(Server, true);
        Publisher.Publish(folder, version, serve ? Server : null);
        return folder;
    }

    private string Staged(string folder)
    {
        NativeRelease release = NativeRelease.Local(folder);
        return Path.Combine(Root, "Releases", release.VersionText + "-" + release.Identity.Substring(0, 16));
    }

    private int Update(string install, string arguments) => Host.Run(Path.Combine(install, "GarveDor.Updater.exe"), arguments, home);

    private void AssertLastUpdate(string current, string latest, bool hasUpdate, bool manual)
    {
        var values = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(Root, "last-update.json")));
        // Compares the record's current, latest, hasUpdate and manual values as one ordered array.
        Assert.Equal(new object[] { current, latest, hasUpdate, manual }, new[] { values["current"], values["latest"], values["hasUpdate"], values["manual"] });
    }

    [Fact]
    public void CheckOnlyStagesANewerRelease()
    {
        string install = Install("1.0.0.0"), served = Install("1.0.1.0", serve: true);
        Assert.Equal(0, Update(install, "--check-only"));
        string staged = Staged(served);
        // The staged folder must hold exactly the six release files plus release.json, and nothing
        // else.
        Assert.Equal(NativeRelease.Names.Concat(new[] { "release.json" }).OrderBy(name => name), Directory.GetFiles(staged).Select(Path.GetFileName).OrderBy(name => name));
        // The pointer must be a byte-for-byte copy of the served index.
        Assert.Equal(File.ReadAllBytes(Index), File.ReadAllBytes(Path.Combine(Root, "latest-release.json")));
        AssertLastUpdate("1.0.0.0", "1.0.1.0", true, true);
    }

    [Fact]
    public void CheckOnlyStagesNothingWhenTheServerHasNoNewerVerifiedRelease()
    {
        string install = Install("1.0.0.0");
        Install("1.0.0.0", serve: true);
        Assert.Equal(0, Update(install, "--check-only"));
        AssertLastUpdate("1.0.0.0", "1.0.0.0", false, true);
        // An index whose signature does not verify, and no index at all, as from a stopped server.
        Install("1.0.1.0", serve: true);
        // Replaces the served index with one built by Forge from it and the installed
        // release.json, so its signature does not verify.
        File.WriteAllBytes(Index, NativeReleaseTests.Forge(File.ReadAllBytes(Index), File.ReadAllBytes(Path.Combine(install, "release.json"))));
        Assert.Equal(0, Update(install, "--check-only"));
        File.Delete(Index);
        Assert.Equal(0, Update(install, "--check-only"));
        // None of the three checks may create the Releases folder.
        Assert.False(Directory.Exists(Path.Combine(Root, "Releases")));
        AssertLastUpdate("1.0.0.0", "1.0.0.0", false, true);
    }

    [Fact]
    public void ALaterStartLaunchesTheStagedReleaseAndRunLocalLaunchesItsOwnFolder()
    {
        string install = Install("1.0.0.0"), served = Install("1.0.1.0", serve: true);
        Assert.Equal(0, Update(install, "--check-only"));
        byte[] pointer = File.ReadAllBytes(Path.Combine(Root, "latest-release.json"));
        // With the index gone, the plain start can only reach the newer release through the
        // pointer saved by the check.
        File.Delete(Index);
        Assert.Equal(0, Update(install, ""));
        Assert.True(Host.Launched(Path.Combine(Staged(served), "GarveDor.App.exe")));
        AssertLastUpdate("1.0.0.0", "1.0.1.0", true, false);
        // --run-local neither reads the pointer nor the network, and leaves the newer pointer.
        string newest = Install("1.0.2.0", serve: true);
        Assert.Equal(0, Update(install, "--run-local"));
        Assert.True(Host.Launched(Path.Combine(install, "GarveDor.App.exe")));
        Assert.False(Directory.Exists(Staged(newest)));
        Assert.Equal(pointer, File.ReadAllBytes(Path.Combine(Root, "latest-release.json")));
        AssertLastUpdate("1.0.0.0", "1.0.0.0", false, false);
    }

    [Fact]
    public void APlainStartHandsOverToTheSelectedReleasesOwnUpdater()
    {
        // Changing the served updater makes its release differ from the installed one, so the
        // handover to its own updater shows in current becoming 1.0.1.0.
        string install = Install("1.0.0.0"), served = Install("1.0.1.0", serve: true, changed: "GarveDor.Updater.exe");
        Assert.Equal(0, Update(install, ""));
        Assert.True(Host.Launched(Path.Combine(Staged(served), "GarveDor.App.exe")));
        // The staged updater ran with --run-local, from its own folder as the current release.
        AssertLastUpdate("1.0.1.0", "1.0.1.0", false, false);
    }

    [Fact]
    public void AnInstallThatDoesNotMatchItsReleaseIsRefused()
    {
        string install = Install("1.0.0.0");
        Install("1.0.1.0", serve: true);
        File.AppendAllText(Path.Combine(install, "Microsoft.Web.WebView2.LICENSE.txt"), " ");
        Assert.Equal(0, Update(install, "--check-only"));
        // A modified license file fails the install's own check, so the updater writes nothing at
        // all under home.
        Assert.Empty(Directory.GetFileSystemEntries(home));
        // Without release.json a plain start stays on its message box and launches nothing.
        File.Delete(Path.Combine(install, "release.json"));
        using var updater = Host.Start(Path.Combine(install, "GarveDor.Updater.exe"), "", home);
        // Still running after five seconds means the process is waiting on its message box rather
        // than having exited.
        Assert.False(updater.WaitForExit(5000));
        updater.Kill();
        Assert.False(Host.Launched(Path.Combine(install, "GarveDor.App.exe"), 0));
        Assert.Empty(Directory.GetFileSystemEntries(home));
    }
}
