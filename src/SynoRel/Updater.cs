using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SynoRel
{
    /// <summary>Self updater for Windows. The app is one single file, so updating means
    /// downloading that single file, checking it against a detached signature, swapping
    /// it in place and relaunching. The signature is an RSA signature over a fixed
    /// string carrying the version and the hash, so a tampered version or hash cannot
    /// reuse a valid signature; the installed app holds the public half only.</summary>
    internal static class Updater
    {
        private const string PublicKey =
            "<RSAKeyValue><Modulus>zA5waJT2vl4LHqRUNlLWkDOLWrQ87M6avkrqdyxOB0T42YXoqmP2CGWvaUWV68kY" +
            "1ddZt0VyxpFZ6o3rhHU6MN02DyzzjZKjk0gGb/DQJggd+kEDx2sJgGdxTZ00q6u5KCjMosIccjiNQTh1dZDTq54l" +
            "oOZKVifHcvZ+anqpBlzqBlWcM5WgA2W9Cwm9XntgrpFwp4aDGW/DJdgJoBAJfh75Rka7lXYUwbwQUnCOTrIJ3Z0z" +
            "9vLTkCFRwtn5AytQ7lF/i0pGlQSWCxRferBp8KyVUTl6GifQGwrvMAB/RYvVa/K5CMniqFc823Gz/U+VkEV6h/Xf" +
            "Vrf5CZ0ehrUMGD6t9mtTvuIvotI1scMiBBKCLRIFrquT54rD1MdPTrmOC/qjQw5wGNSCKnge+IbmLnf6FUKsMFcz" +
            "7ip0cFcrgcRjs0xLZT/AFLhR+0PrHEHCBnQ/aXEYBMZrgy4d49xj/8hWTAjUL2LUnDlvAJ4cFLI5GqdenOtdn17+" +
            "ZxOC+rNB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string OldTag = ".old-";
        private const string DownloadTag = ".download-";

        private static Version Current
        {
            // Three parts only, to match the manifest version after trimming.
            get { Version v = typeof(Program).Assembly.GetName().Version; return new Version(v.Major, v.Minor, v.Build); }
        }

        private static string ExePath { get { return Application.ExecutablePath; } }

        /// <summary>Remove sidecar files left behind by a previous swap. Windows will not
        /// overwrite a running executable, so the swap moves the old binary aside first;
        /// it disappears on the next launch.</summary>
        public static void CleanupOld()
        {
            try
            {
                string dir = Path.GetDirectoryName(ExePath);
                string name = Path.GetFileName(ExePath);
                // Matches both parked old binaries and unfinished downloads named from the same
                // executable name.
                foreach (string f in Directory.GetFiles(dir, name + OldTag + "*")
                    .Concat(Directory.GetFiles(dir, name + DownloadTag + "*")))
                {
                    // A file still in use stays and is retried at the next start.
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        private static HttpClient Client(int timeoutMs)
        {
            HttpClient http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SynoRelWin/" + Program.Version);
            // Asks caches not to serve a stale manifest or download.
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            return http;
        }

        /// <summary>Read the manifest and return the information only when it points at a
        /// strictly newer, validly signed build whose download address is an allowed one.</summary>
        public static async Task<Info> FetchAsync(Uri manifest, int timeoutMs)
        {
            string body;
            using (HttpClient http = Client(timeoutMs)) body = await http.GetStringAsync(manifest).ConfigureAwait(false);

            Dictionary<string, string> kv = new Dictionary<string, string>();
            foreach (string raw in body.Split('\n'))
            {
                int eq = raw.IndexOf('=');
                // Lines without '=' or starting with it are ignored; a repeated key keeps its last
                // value.
                if (eq > 0) kv[raw.Substring(0, eq).Trim()] = raw.Substring(eq + 1).Trim();
            }
            string v;
            Version version;
            // A version with two parts has Build of -1 and is rejected, since the signed text
            // needs three parts.
            if (!kv.TryGetValue("version", out v) || !Version.TryParse(v, out version) || version.Build < 0)
                return null;
            string u;
            Uri url;
            if (!kv.TryGetValue("url", out u) || !Uri.TryCreate(u, UriKind.Absolute, out url) || !LaunchOptions.Allowed(url))
                return null;
            string hash;
            // The hash must be exactly 64 lowercase hex digits, because Sha256Hex produces
            // lowercase and the two are compared as strings.
            if (!kv.TryGetValue("sha256", out hash) || hash.Length != 64 ||
                !hash.All(ch => (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return null;
            string sig;
            if (!kv.TryGetValue("sig", out sig)) return null;

            // Drop the revision part so comparisons and the signed text use three parts only, as
            // Current does.
            version = new Version(version.Major, version.Minor, version.Build);
            // Only a strictly newer build is accepted; an equal or older one returns null before
            // the signature is checked.
            if (version <= Current) return null;
            // The signed text joins a fixed prefix, the three-part version and the lowercase hash
            // with newlines, e.g. "SynoRelWeb\n2.4.1\nab…\n", so changing either field breaks the
            // signature.
            if (!VerifySig("SynoRelWeb\n" + version.ToString(3) + "\n" + hash + "\n", sig)) return null;
            string size;
            long sizeBytes;
            kv.TryGetValue("size", out size);
            // A missing or unparsable size leaves sizeBytes at zero, which turns the size check
            // off later.
            long.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out sizeBytes);
            return new Info { Version = version, Url = url, Sha256 = hash, Size = sizeBytes };
        }

        /// <summary>True only when sig is the Base64 RSA SHA-256 signature of the UTF-8 text under
        /// PublicKey; bad Base64 is false. The update manifest and the pinned runtime's both rest
        /// on it.</summary>
        internal static bool VerifySig(string text, string sig)
        {
            byte[] sigBytes;
            try { sigBytes = Convert.FromBase64String(sig); } catch (FormatException) { return false; }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PublicKey);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(text), sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>Download the verified build and put it in place of this executable.</summary>
        public static async Task<Result> ApplyAsync(Info info, int timeoutMs)
        {
            // A single writer: the lock file keeps two instances from swapping the
            // executable at once. When it cannot be opened, nothing is updated.
            FileStream gate;
            try
            {
                Directory.CreateDirectory(Program.DataDir);
                // FileShare.None makes the open fail with an IOException while another instance
                // holds the lock.
                gate = new FileStream(Path.Combine(Program.DataDir, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) { return Result.None; }
            using (gate)
            {
                string exe = ExePath;
                // The running build must match the file on disk; if another instance already
                // swapped it in, the versions differ and nothing is done here.
                if (Current != CurrentOnDisk(exe)) return Result.None;
                byte[] data;
                using (HttpClient http = Client(timeoutMs)) data = await http.GetByteArrayAsync(info.Url).ConfigureAwait(false);
                // Size is a second check on top of the signed hash; a manifest without a
                // size skips it.
                if ((info.Size > 0 && data.Length != info.Size) || Sha256Hex(data) != info.Sha256)
                    return Result.Failed;

                // The process id keeps staged files from different instances apart; CleanupOld
                // removes any left behind.
                string tmp = exe + DownloadTag + Process.GetCurrentProcess().Id;
                try { File.WriteAllBytes(tmp, data); }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException) { return Result.Manual; }
                // The staged file's own version must equal the signed version, so a correctly
                // hashed file for another build is still refused.
                FileVersionInfo staged = FileVersionInfo.GetVersionInfo(tmp);
                if (new Version(staged.FileMajorPart, staged.FileMinorPart, staged.FileBuildPart) != info.Version)
                {
                    TryDelete(tmp);
                    return Result.Failed;
                }
                // Process id plus UTC ticks gives a name not used by an earlier swap that is still
                // waiting for cleanup.
                string parked = exe + OldTag + Process.GetCurrentProcess().Id + "-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                // Windows allows renaming a running executable but not overwriting it, so the old
                // file is moved aside first.
                try { File.Move(exe, parked); }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException) { TryDelete(tmp); return Result.Manual; }
                try { File.Move(tmp, exe); }
                catch
                {
                    // Put the old binary back so the program stays launchable if the new one could
                    // not be moved into place.
                    try { File.Move(parked, exe); } catch { }
                    TryDelete(tmp);
                    return Result.Manual;
                }
                return Result.Updated;
            }
        }

        private static Version CurrentOnDisk(string exe)
        {
            try
            {
                FileVersionInfo fi = FileVersionInfo.GetVersionInfo(exe);
                return new Version(fi.FileMajorPart, fi.FileMinorPart, fi.FileBuildPart);
            }
            catch { return null; }
        }

        /// <summary>
        /// Hex without separators, lowercase, 64 characters for SHA-256.
        /// </summary>
        private static string Sha256Hex(byte[] b)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        private static void TryDelete(string f) { try { File.Delete(f); } catch { } }

        internal sealed class Info
        {
            public Version Version;
            public Uri Url;
            public string Sha256;
            public long Size;
            public string VersionText { get { return Version.ToString(3); } }
        }
        internal enum Result { None, Updated, Manual, Failed }
    }
}
