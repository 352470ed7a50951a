/*
 * Tests for the launcher update engine, each run inside its own temporary folder holding a small
 * install and a release zip. Pack builds the zip and a matching catalog from the release table,
 * and each test edits that catalog or the install to hit one case. The tests check Verify and
 * Validate error codes, then Apply: its replacement order, its refusals and its rollback. They
 * also check that Recover undoes an interrupted update. Errors are read from the message of an
 * IOException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Sollelia.LauncherUpdate;
using Xunit;

public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// A fresh random folder per test class instance, so tests never share files; Dispose deletes
    /// it recursively.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string root, zip;
    // The catalog lists the startup pair first; Apply must still replace it last.
    readonly Dictionary<string, string> release = new Dictionary<string, string>
    {
        ["config/startup.json"] = "new startup", ["config/startup.json.sig"] = "new sig",
        ["SolleliaLauncher.exe"] = "new exe", ["manifest.test.json"] = "manifest", ["config/news.json"] = "news"
    };

    public EngineTests()
    {
        root = Path.Combine(dir, "install"); zip = Path.Combine(dir, "release.zip");
        // The startup pair and the exe start as "old" and config/news.json is absent, so refusal
        // and rollback tests can check both stay that way.
        foreach (var f in new[] { "config/startup.json", "config/startup.json.sig", "SolleliaLauncher.exe" }) Write(root, f, "old");
        // Matches the "manifest" text whose hash Pack puts in BaselineManifestSHA256.
        Write(root, "manifest.test.json", "manifest");
    }

    public void Dispose() { Directory.Delete(dir, true); }

    static void Write(string r, string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(r, name)));
        File.WriteAllText(Path.Combine(r, name), text);
    }

    /// <summary>
    /// Returns null for a missing file, so absence can be checked with Assert.Null.
    /// </summary>
    string Read(string name) { string p = Path.Combine(root, name); return File.Exists(p) ? File.ReadAllText(p) : null; }

    /// <summary>
    /// Yields 64 uppercase hex digits, since BitConverter gives "AB-CD-…" and the dashes are
    /// removed.
    /// </summary>
    static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", ""); }

    Catalog Pack(string extraEntry = null)
    {
        // ZipArchiveMode.Create refuses an existing file, and some tests call Pack several times,
        // so the old zip is removed first.
        File.Delete(zip);
        using (var a = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in release.Keys.Concat(extraEntry == null ? new string[0] : new[] { extraEntry }))
                using (var w = new StreamWriter(a.CreateEntry(name).Open())) w.Write(release.ContainsKey(name) ? release[name] : "extra");
        // Size and SHA256 describe the zip just written, so an unedited catalog matches it
        // exactly.
        return new Catalog
        {
            Version = "1.1.0", Type = "launcher-only", URL = "https://updates.example/launcher/releases/launcher-1.1.0.zip",
            Size = new FileInfo(zip).Length, SHA256 = Engine.Hash(zip), BaselineManifestSHA256 = Sha(Encoding.UTF8.GetBytes("manifest")),
            Files = release.Select(f => new FileEntry { Path = f.Key, Size = f.Value.Length, SHA256 = Sha(Encoding.UTF8.GetBytes(f.Value)) }).ToArray()
        };
    }

    /// <summary>
    /// Assert.Throws needs exactly IOException, not a subclass.
    /// </summary>
    static string Error(Action a) { return Assert.Throws<IOException>(a).Message; }

    [Fact]
    public void VerifyReturnsSignedCatalogAndRejectsChangesAndOversize()
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Pack())), sig = rsa.SignData(raw, "SHA256");
            string key = rsa.ToXmlString(false);
            Assert.Equal("1.1.0", Engine.Verify(raw, sig, key).Version);
            // Flips the low bit of the second-to-last byte, so the signed bytes no longer match
            // the signature.
            raw[raw.Length - 2] ^= 1;
            Assert.Equal("SIGNATURE_REJECTED", Error(() => Engine.Verify(raw, sig, key)));
            // One byte over 65536; the next line is one byte over 4096 for the signature.
            Assert.Equal("METADATA_TOO_LARGE", Error(() => Engine.Verify(new byte[65537], sig, key)));
            Assert.Equal("METADATA_TOO_LARGE", Error(() => Engine.Verify(raw, new byte[4097], key)));
        }
    }

    [Theory]
    [InlineData("http://updates.example/launcher/releases/a.zip")]
    [InlineData("https://updates.example:8443/launcher/releases/a.zip")]
    [InlineData("https://mirror.example/launcher/releases/a.zip")]
    [InlineData("https://updates.example/launcher/releases/a.zip?x=1")]
    [InlineData("https://updates.example/launcher/a.zip")]
    public void ValidateRejectsUrlOutsideReleases(string url)
    {
        Catalog c = Pack(); c.URL = url;
        Assert.Equal("CATALOG_REJECTED", Error(() => Engine.Validate(c)));
    }

    [Fact]
    public void ValidateRejectsBadFileLists()
    {
        // Files[4] is the fifth release entry; renaming it either to the updater's name or to a
        // path already in the list must be refused.
        Catalog c = Pack(); c.Files[4].Path = "LauncherUpdater.exe";
        Assert.Equal("FILE_REJECTED", Error(() => Engine.Validate(c)));
        c = Pack(); c.Files[4].Path = "SolleliaLauncher.exe";
        Assert.Equal("FILE_REJECTED", Error(() => Engine.Validate(c)));
        // Dropping the signature file leaves the startup pair incomplete.
        c = Pack(); c.Files = c.Files.Where(f => f.Path != "config/startup.json.sig").ToArray();
        Assert.Equal("INCOMPLETE_UPDATE", Error(() => Engine.Validate(c)));
        c = Pack(); c.BaselineManifestSHA256 = new string('A', 64);
        Assert.Equal("INCOMPLETE_UPDATE", Error(() => Engine.Validate(c)));
    }

    [Fact]
    public void ApplyInstallsReleaseWithStartupPairLast()
    {
        var startupNew = new List<bool>();
        // The callback runs once per catalog file and records whether startup.json is new yet.
        Engine.Apply(root, zip, Pack(), i => startupNew.Add(Read("config/startup.json") == "new startup"));
        foreach (var f in release) Assert.Equal(f.Value, Read(f.Key));
        Assert.Equal("1.1.0", Read(".launcher-update/installed-version.txt"));
        Assert.Null(Read(".launcher-update/journal.json"));
        // startup.json is still old in the first three calls and new in the last two, so the other
        // files are replaced first.
        Assert.Equal(new[] { false, false, false, true, true }, startupNew);
    }

    [Theory]
    [InlineData("baseline", "GAME_BASELINE_MISMATCH")]
    [InlineData("downgrade", "DOWNGRADE_REJECTED")]
    [InlineData("zip", "ZIP_HASH_REJECTED")]
    [InlineData("extra", "ZIP_ENTRIES_REJECTED")]
    [InlineData("entry", "FILE_HASH_REJECTED")]
    [InlineData("link", "LINK_REJECTED")]
    public void ApplyRefusesAndLeavesInstall(string fault, string error)
    {
        // Only the "extra" case adds an unlisted zip entry.
        Catalog c = Pack(fault == "extra" ? "config/test.json" : null);
        string r = root;
        if (fault == "baseline") Write(root, "manifest.test.json", "other manifest");
        if (fault == "downgrade") Write(root, ".launcher-update/installed-version.txt", "2.0.0");
        if (fault == "zip") c.Size++;
        // Files[2] is the exe; its expected hash no longer matches the zip entry.
        if (fault == "entry") c.Files[2].SHA256 = Sha(Encoding.UTF8.GetBytes("old exe"));
        // Runs the ln command to make a symbolic link to install, and Apply is given that link.
        if (fault == "link") { r = Path.Combine(dir, "link"); Process.Start("ln", "-s install " + r).WaitForExit(); }
        // StartsWith allows detail after the error code.
        Assert.StartsWith(error, Error(() => Engine.Apply(r, zip, c)));
        Assert.Equal("old", Read("config/startup.json"));
        Assert.Null(Read("config/news.json"));
        Assert.Null(Read(".launcher-update/journal.json"));
    }

    [Fact]
    public void ApplyRollsBackWhenReplacingFails()
    {
        // A throw at the fourth callback, after three files are replaced, must restore every
        // replaced file and remove the added ones.
        Assert.Throws<InvalidOperationException>(() => Engine.Apply(root, zip, Pack(), i => { if (i == 3) throw new InvalidOperationException(); }));
        Assert.Equal("old", Read("config/startup.json"));
        Assert.Equal("old", Read("SolleliaLauncher.exe"));
        Assert.Null(Read("config/news.json"));
        Assert.Null(Read(".launcher-update/journal.json"));
    }

    [Fact]
    public void RecoverUndoesInterruptedUpdateAndRejectsMalformedJournal()
    {
        // A copy of the install taken midway through Apply holds the journal, the backups and
        // half of the new files, as an update cut off at that point would leave them.
        string cut = Path.Combine(dir, "cut");
        Engine.Apply(root, zip, Pack(), i =>
        {
            // Copies every file at that moment, stripping the root and its separator to get
            // relative paths.
            if (i == 3) foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) Write(cut, f.Substring(root.Length + 1), File.ReadAllText(f));
        });
        // Confirms the copy was taken after the exe had been replaced.
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(cut, "SolleliaLauncher.exe")));
        Engine.Recover(cut);
        foreach (var f in new[] { "config/startup.json", "config/startup.json.sig", "SolleliaLauncher.exe" }) Assert.Equal("old", File.ReadAllText(Path.Combine(cut, f)));
        Assert.False(File.Exists(Path.Combine(cut, "config/news.json")));
        Assert.False(File.Exists(Path.Combine(cut, ".launcher-update/journal.json")));
        // Existed holds two flags for a single path.
        Write(root, ".launcher-update/journal.json", "{\"Paths\":[\"config/startup.json\"],\"Existed\":[true,false]}");
        Assert.Equal("RECOVERY_REJECTED", Error(() => Engine.Recover(root)));
    }
}
