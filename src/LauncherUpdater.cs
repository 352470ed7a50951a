/*
 * Downloads a signed JSON catalog and a zip of launcher files from one fixed HTTPS host, checks
 * the RSA signature and the catalog's limits, then replaces an allowlisted set of files in the
 * program's folder. Main handles the download, the user prompt and an exclusive lock file, then
 * passes control to Engine.Apply. Apply stages and hashes every zip entry before touching the
 * install, then backs up existing targets and writes a journal before the first replacement.
 * Recover replays that journal to restore the earlier files; it runs before each update and after
 * any failure during replacement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Sollelia.LauncherUpdate
{
    /// <summary>
    /// One catalog file: a forward-slash relative path, its exact byte length and a hex SHA-256
    /// that the staged copy must match.
    /// </summary>
    public sealed class FileEntry
    {
        public string Path;
        public long Size;
        public string SHA256;
    }
    /// <summary>
    /// Built from the signed JSON; Size and SHA256 describe the zip fetched from URL, and Files
    /// lists exactly the entries that zip must hold.
    /// </summary>
    public sealed class Catalog
    {
        public string Version;
        public string Type;
        public string URL;
        public long Size;
        public string SHA256;
        public string BaselineManifestSHA256;
        public FileEntry[] Files;
    }
    /// <summary>
    /// Update journal; Paths[i] and Existed[i] are parallel, and index i also names the backup file
    /// backup/i.
    /// </summary>
    public sealed class Pending
    {
        public string[] Paths;
        public bool[] Existed;
    }
    public static class Engine
    {
        /// <summary>
        /// Only these names can be written or deleted, and their count (9) also caps how many files
        /// a catalog or journal may list.
        /// </summary>
        public static readonly string[] Allowed = new[]
        {
            "SolleliaLauncher.exe","manifest.test.json","config/channel.txt","config/startup.json",
            "config/startup.json.sig","config/test.json","config/news.json","config/public-web.json",
            "README-UPDATE.txt"
        };
        /// <summary>
        /// Walks from the full path up through each parent until GetDirectoryName returns null at
        /// the drive root. It throws if any existing component is a reparse point, such as a
        /// symlink or junction. Missing components are skipped, so it can check a path before it is
        /// created.
        /// </summary>
        public static void NoLinks(string p)
        {
            for (string c = Path.GetFullPath(p); c != null; c = Path.GetDirectoryName(c))
                if ((File.Exists(c) || Directory.Exists(c)) && (File.GetAttributes(c) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("LINK_REJECTED");
        }
        /// <summary>
        /// The name must equal an allowlist entry exactly, so a catalog or journal cannot point
        /// outside these fixed files.
        /// </summary>
        static string Target(string root, string name)
        {
            if (!Allowed.Contains(name)) throw new IOException("FILE_NOT_ALLOWED");
            string t = Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar));
            NoLinks(t); return t;
        }
        /// <summary>
        /// Returns 64 uppercase hex characters; callers compare with OrdinalIgnoreCase, so
        /// lowercase catalog hashes also match.
        /// </summary>
        public static string Hash(string p)
        {
            using (FileStream f = File.OpenRead(p))
            using (var s = SHA256.Create())
                return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "");
        }
        /// <summary>
        /// Writes the bytes to a sibling .yg-new file and flushes it to disk before swapping it in
        /// with File.Replace, or File.Move when there is no target yet.
        /// </summary>
        static void Atomic(string p, byte[] b)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p)); string n = p + ".yg-new"; NoLinks(n);
            using (var f = new FileStream(n, FileMode.Create, FileAccess.Write, FileShare.None)) { f.Write(b, 0, b.Length); f.Flush(true); }
            if (File.Exists(p)) File.Replace(n, p, null); else File.Move(n, p);
        }
        /// <summary>
        /// Size caps are checked before any crypto, and the signature is verified over the raw
        /// bytes before any JSON is parsed. PersistKeyInCsp = false keeps the imported public key
        /// out of the key container store.
        /// </summary>
        public static Catalog Verify(byte[] raw, byte[] sig, string key)
        {
            if (raw.Length > 65536 || sig.Length > 4096) throw new IOException("METADATA_TOO_LARGE");
            using (var r = new RSACryptoServiceProvider())
            {
                r.PersistKeyInCsp = false;
                r.FromXmlString(key);
                if (!r.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new IOException("SIGNATURE_REJECTED");
            }
            Catalog c = new JavaScriptSerializer().Deserialize<Catalog>(Encoding.UTF8.GetString(raw));
            Validate(c); return c;
        }
        /// <summary>
        /// Throws unless every limit holds: zip size 1 byte to 50 MiB, each file up to 64 MiB,
        /// total up to 96 MiB. The URL must be https on the fixed host and port 443, with no
        /// credentials, query or fragment, and a path of the form /launcher/releases/name.zip.
        /// </summary>
        public static void Validate(Catalog c)
        {
            Version v; Uri u;
            if (c == null || c.Type != "launcher-only" || !Version.TryParse(c.Version, out v) ||
                c.Size < 1 || c.Size > 50L * 1048576L || !Regex.IsMatch(c.SHA256 ?? "", @"\A[A-Fa-f0-9]{64}\z") ||
                c.Files == null || c.Files.Length > Allowed.Length || !Uri.TryCreate(c.URL, UriKind.Absolute, out u) ||
                u.Scheme != "https" || u.Host != "updates.example" || u.Port != 443 || u.UserInfo != "" || u.Query != "" ||
                u.Fragment != "" || !Regex.IsMatch(u.AbsolutePath, @"\A/launcher/releases/[A-Za-z0-9._-]+\.zip\z"))
                throw new IOException("CATALOG_REJECTED");
            var names = new HashSet<string>();
            long total = 0;
            foreach (FileEntry f in c.Files)
            {
                // names.Add returns false on a repeated path, so duplicate entries are rejected
                // here.
                if (!Allowed.Contains(f.Path) || !names.Add(f.Path) || f.Size < 0 || f.Size > 64L * 1048576L ||
                    !Regex.IsMatch(f.SHA256 ?? "", @"\A[A-Fa-f0-9]{64}\z")) throw new IOException("FILE_REJECTED");
                total += f.Size;
            }
            // manifest.test.json must ship with the baseline hash as its own hash. After the
            // update, the file still matches, and a later catalog with the same baseline passes
            // the baseline check in Apply.
            if (total > 96L * 1048576L || !(names.Contains("SolleliaLauncher.exe") && names.Contains("config/startup.json")
              && names.Contains("config/startup.json.sig")) || !Regex.IsMatch(c.BaselineManifestSHA256 ?? "", @"\A[A-Fa-f0-9]{64}\z") ||
              !c.Files.Any(f => f.Path == "manifest.test.json" && f.SHA256.Equals(c.BaselineManifestSHA256, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("INCOMPLETE_UPDATE");
        }
        /// <summary>
        /// Does nothing when there is no journal. Otherwise it restores each backup or deletes
        /// files that did not exist before. The journal is deleted only at the end, so an
        /// interrupted recovery runs again on the next call.
        /// </summary>
        public static void Recover(string root)
        {
            string b = Path.Combine(root, ".launcher-update"), j = Path.Combine(b, "journal.json"); NoLinks(b); NoLinks(j); if (!File.Exists(j)) return;
            Pending p = new JavaScriptSerializer().Deserialize<Pending>(File.ReadAllText(j));
            // Paths and Existed must be the same length, hold no duplicates and list no more files
            // than the allowlist.
            if (p.Paths == null || p.Existed == null || p.Paths.Length != p.Existed.Length || p.Paths.Length > Allowed.Length || p.Paths.Distinct().Count() != p.Paths.Length) throw new IOException("RECOVERY_REJECTED");
            for (int i = 0; i < p.Paths.Length; i++)
            {
                string t = Target(root, p.Paths[i]), bk = Path.Combine(b, "backup", i.ToString()); NoLinks(bk);
                if (p.Existed[i]) { if (!File.Exists(bk)) throw new IOException("BACKUP_MISSING"); Atomic(t, File.ReadAllBytes(bk)); }
                else if (File.Exists(t)) File.Delete(t);
            }
            File.Delete(j);
        }
        /// <summary>
        /// Every check runs before the install is touched: catalog, pending recovery, baseline
        /// hash, downgrade, zip size and hash, and each entry's size and hash.
        /// </summary>
        public static void Apply(string root, string zip, Catalog c, Action<int> afterReplace = null)
        {
            Validate(c); NoLinks(root); Recover(root);
            string baseline = Target(root, "manifest.test.json");
            if (!File.Exists(baseline) || !Hash(baseline).Equals(c.BaselineManifestSHA256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("GAME_BASELINE_MISMATCH");
            string version = Path.Combine(root, ".launcher-update", "installed-version.txt"); NoLinks(version);
            // Compares against the version recorded by the last successful Apply, while Main
            // separately compares against the launcher executable's file version.
            if (File.Exists(version) && new Version(c.Version) < new Version(File.ReadAllText(version).Trim()))
                throw new IOException("DOWNGRADE_REJECTED");
            if (new FileInfo(zip).Length != c.Size || !Hash(zip).Equals(c.SHA256, StringComparison.OrdinalIgnoreCase)) throw new IOException("ZIP_HASH_REJECTED");
            string w = Path.Combine(root, ".launcher-update"); Directory.CreateDirectory(w); NoLinks(w);
            // OrderBy is stable, so config/startup* files move to the end and the rest keep
            // catalog order; for example, [config/startup.json, SolleliaLauncher.exe] becomes
            // [SolleliaLauncher.exe, config/startup.json].
            FileEntry[] ordered = c.Files.OrderBy(x => x.Path.StartsWith("config/startup") ? 1 : 0).ToArray();
            string st = Path.Combine(w, "stage"), bk = Path.Combine(w, "backup"); Directory.CreateDirectory(st); Directory.CreateDirectory(bk);
            using (ZipArchive a = ZipFile.OpenRead(zip))
            {
                // With the count check and the per-file SingleOrDefault lookup below, each zip
                // entry must map to exactly one catalog file, with backslashes treated as forward
                // slashes.
                if (a.Entries.Count != ordered.Length || a.Entries.Select(x => x.FullName.Replace('\\', '/')).Distinct().Count() != ordered.Length) throw new IOException("ZIP_ENTRIES_REJECTED");
                for (int i = 0; i < ordered.Length; i++)
                {
                    FileEntry f = ordered[i]; ZipArchiveEntry e = a.Entries.SingleOrDefault(x => x.FullName.Replace('\\', '/') == f.Path);
                    if (e == null || e.Length != f.Size) throw new IOException("ZIP_ENTRY_REJECTED " + f.Path + " found=" + (e != null) + " expected=" + f.Size + " actual=" + (e == null ? -1L : e.Length));
                    string d = Path.Combine(st, i.ToString()); NoLinks(d);
                    // Counts the bytes actually decompressed and stops once they pass f.Size,
                    // instead of relying only on the entry's declared length.
                    using (Stream s = e.Open()) using (var o = File.Create(d)) { byte[] buf = new byte[65536]; long n = 0; int r; while ((r = s.Read(buf, 0, buf.Length)) > 0) { n += r; if (n > f.Size) throw new IOException("SIZE_REJECTED"); o.Write(buf, 0, r); } o.Flush(true); }
                    if (!Hash(d).Equals(f.SHA256, StringComparison.OrdinalIgnoreCase)) throw new IOException("FILE_HASH_REJECTED");
                }
            }
            var p = new Pending { Paths = ordered.Select(x => x.Path).ToArray(), Existed = new bool[ordered.Length] };
            // A target that exists is copied to backup/i before the journal is written, so every
            // Existed flag the journal records already has its backup on disk.
            for (int i = 0; i < ordered.Length; i++) { string t = Target(root, ordered[i].Path); p.Existed[i] = File.Exists(t); if (p.Existed[i]) { string x = Path.Combine(bk, i.ToString()); NoLinks(x); File.Copy(t, x, true); } }
            Atomic(Path.Combine(w, "journal.json"), Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(p)));
            try
            {
                // afterReplace receives each index after that file has been replaced.
                for (int i = 0; i < ordered.Length; i++) { Atomic(Target(root, ordered[i].Path), File.ReadAllBytes(Path.Combine(st, i.ToString()))); if (afterReplace != null) afterReplace(i); }
                // The journal is deleted only after the version file is written; any exception
                // before that point sends the catch into Recover, which rolls back every listed
                // file.
                Atomic(Path.Combine(w, "installed-version.txt"), Encoding.UTF8.GetBytes(c.Version)); File.Delete(Path.Combine(w, "journal.json"));
            }
            catch { Recover(root); throw; }
        }
    }
    public static class Program
    {
        /// <summary>
        /// Only the fixed https origin is accepted, and redirects are refused. A missing
        /// Content-Length (-1) passes the first size check, so the read loop enforces max on the
        /// bytes actually received.
        /// </summary>
        static byte[] Download(string url, int max)
        {
            var u = new Uri(url); if (u.Scheme != "https" || u.Host != "updates.example" || u.Port != 443 || u.UserInfo != "") throw new IOException("ORIGIN_REJECTED");
            var r = (HttpWebRequest)WebRequest.Create(u); r.AllowAutoRedirect = false; r.Timeout = 30000; r.ReadWriteTimeout = 30000;
            using (var res = (HttpWebResponse)r.GetResponse())
            using (var s = res.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                if (res.StatusCode != HttpStatusCode.OK || res.ContentLength > max) throw new IOException("HTTP_REJECTED");
                byte[] b = new byte[65536]; int n;
                while ((n = s.Read(b, 0, b.Length)) > 0) { if (ms.Length + n > max) throw new IOException("SIZE_REJECTED"); ms.Write(b, 0, n); }
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Returns 0 on success or when the user declines, 2 when a launcher process is running,
        /// and 1 on any failure.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Forces TLS 1.2 for the HTTPS downloads.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string root = AppDomain.CurrentDomain.BaseDirectory;
                if (args.Length != 0) throw new IOException("NO_ARGUMENTS_ALLOWED");
                if (!File.Exists(Path.Combine(root, "SolleliaLauncher.exe"))) throw new IOException("EXISTING_INSTALL_REQUIRED");
                if (Process.GetProcessesByName("SolleliaLauncher").Length != 0) { MessageBox.Show("กรุณาปิด Launcher ก่อนอัปเดต", "Launcher Updater"); return 2; }
                if (MessageBox.Show("อัปเดตเฉพาะ Launcher ในโฟลเดอร์นี้หรือไม่?\nไม่ดาวน์โหลดไฟล์เกมเต็ม", "Launcher Updater", MessageBoxButtons.YesNo) != DialogResult.Yes) return 0;
                // The RSA public key in XML form is read from an embedded resource.
                string key; using (var rdr = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("trusted-public-key.xml"))) key = rdr.ReadToEnd();
                Catalog c = Engine.Verify(Download("https://updates.example/launcher/self-update.json", 65536), Download("https://updates.example/launcher/self-update.json.sig", 4096), key);
                // The lock file is opened with FileShare.None and held until Apply returns, so a
                // second updater cannot open it and fails into the catch.
                Engine.NoLinks(root); string lockRoot = Path.Combine(root, ".launcher-update"); Engine.NoLinks(lockRoot); Directory.CreateDirectory(lockRoot); Engine.NoLinks(Path.Combine(lockRoot, "lock"));
                using (new FileStream(Path.Combine(lockRoot, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // Runs Recover under the lock before reading the executable's version, so an
                    // interrupted update is rolled back first.
                    Engine.Recover(root); Version installed; string exeVersion = FileVersionInfo.GetVersionInfo(Path.Combine(root, "SolleliaLauncher.exe")).FileVersion;
                    if (!Version.TryParse(exeVersion, out installed) || new Version(c.Version) < new Version(installed.Major, installed.Minor, installed.Build)) throw new IOException("DOWNGRADE_REJECTED");
                    // The zip is capped at 50 MiB (52428800 bytes), matching Validate's size
                    // limit.
                    string z = Path.Combine(lockRoot, "download.zip"); Engine.NoLinks(z); File.WriteAllBytes(z, Download(c.URL, 52428800));
                    Engine.Apply(root, z, c);
                }
                MessageBox.Show("อัปเดต Launcher เรียบร้อย เปิด SolleliaLauncher.exe ได้เลย", "Launcher Updater"); return 0;
            }
            catch { MessageBox.Show("อัปเดตไม่สำเร็จ ระบบจะรักษาหรือกู้คืนไฟล์เดิม กรุณาติดต่อผู้ดูแล", "Launcher Updater"); return 1; }
        }
    }
}
