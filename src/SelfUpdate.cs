/*
 * Self-updates the launcher. It reads a small JSON manifest for the newest release, compares its
 * version with the running one, downloads and SHA-256-checks the new executable, and swaps it in
 * beside the running file. TryApply drives this sequence and turns every outcome into a
 * SelfUpdateResult. Open follows redirects by hand so the token and API headers go only to the
 * first host. Environment variables can override the manifest source, the current version and the
 * status output; Swap leaves the previous file under the .old name, which CleanupOld removes once
 * the replacement starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace MoriaModLauncher
{
    /// <summary>
    /// Fields filled by Parse, which validates Version and Sha256 and derives PageUrl from Tag;
    /// Size goes to DownloadTo, where zero or less turns the size checks off.
    /// </summary>
    public class LauncherLatest
    {
        public string Version;
        public string Tag;
        public string Asset;
        public string Sha256;
        public string DownloadApi;
        public string Url;
        public string PageUrl;
        public long Size;
    }

    /// <summary>
    /// Continue keeps running the current executable, Relaunched means a replacement was swapped in
    /// (and started when requested), and NeedManual carries a message asking the user to update by
    /// hand.
    /// </summary>
    public class SelfUpdateResult
    {
        public enum Kind { Continue, Relaunched, NeedManual }
        public Kind Outcome; public string Message; public LauncherLatest Info;

        public static SelfUpdateResult Continue() { return new SelfUpdateResult { Outcome = Kind.Continue }; }
        public static SelfUpdateResult Relaunched(LauncherLatest i) { return new SelfUpdateResult { Outcome = Kind.Relaunched, Info = i }; }
        public static SelfUpdateResult Manual(LauncherLatest i, string msg) { return new SelfUpdateResult { Outcome = Kind.NeedManual, Info = i, Message = msg }; }
    }

    public static class SelfUpdate
    {
        public const string RepoPath = "h-launcher/latest.json";
        public const string OldName = "H-Launcher.old.exe";
        public const string NewName = "H-Launcher.new.exe";
        public const int HeadTimeoutMs = 10000;
        public const int DownloadTimeoutMs = 120000;

        /// <summary>
        /// A non-blank HLAUNCHER_FAKE_VERSION replaces the compiled version in every comparison and
        /// in the stamp written by CleanupOld.
        /// </summary>
        public static string CurrentVersion()
        {
            string env = Environment.GetEnvironmentVariable("HLAUNCHER_FAKE_VERSION");
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            return Consts.Version;
        }

        /// <summary>
        /// Accepts an optional leading v and one to four dot-separated non-negative integers:
        /// "v1.2.10" gives {1,2,10}, while "1.2.3.4.5", "1..2", "1.-2" and "1.2-beta" fail; parts
        /// holds only the components present.
        /// </summary>
        public static bool TryParseVersion(string s, out int[] parts)
        {
            parts = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V')) s = s.Substring(1);
            int[] tmp = { 0, 0, 0, 0 }; int n = 0;
            foreach (var p in s.Split('.'))
            {
                if (n >= 4) return false;
                int v; if (!int.TryParse(p, out v) || v < 0) return false;
                tmp[n++] = v;
            }
            parts = new int[n];
            Array.Copy(tmp, parts, n);
            return n > 0;
        }

        /// <summary>
        /// Missing components count as zero, so 1.2 equals 1.2.0; parts compare as numbers, so for
        /// 1.10 against 1.9 the comparison sees 10 against 9 and cmp becomes 1. Returns false with
        /// cmp 0 if either side does not parse.
        /// </summary>
        public static bool TryCompareVersions(string a, string b, out int cmp)
        {
            cmp = 0;
            int[] pa, pb;
            if (!TryParseVersion(a, out pa) || !TryParseVersion(b, out pb)) return false;
            int len = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < len; i++)
            {
                int x = i < pa.Length ? pa[i] : 0;
                int y = i < pb.Length ? pb[i] : 0;
                if (x != y) { cmp = x.CompareTo(y); return true; }
            }
            return true;
        }

        /// <summary>
        /// Returns null for blank or malformed JSON, a blank or unparsable version, or a sha256
        /// that fails Consts.ShaRe after trimming and lower-casing; a leading BOM is stripped
        /// first. An empty tag defaults to the prefixed version, and an empty asset defaults to the
        /// standard executable name.
        /// </summary>
        public static LauncherLatest Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            Dictionary<string, object> m;
            try { m = Json.Parse(json.TrimStart('\ufeff')); }
            catch { return null; }
            if (m == null) return null;

            string v = (Json.Str(m, "version") ?? "").Trim();
            string sha = (Json.Str(m, "sha256") ?? "").Trim().ToLowerInvariant();
            if (v.Length == 0 || !Consts.ShaRe.IsMatch(sha)) return null;
            int[] nums;
            if (!TryParseVersion(v, out nums)) return null;

            string tag = (Json.Str(m, "tag") ?? "").Trim(); if (tag.Length == 0) tag = "h-launcher-" + v;
            string asset = (Json.Str(m, "asset") ?? "").Trim(); if (asset.Length == 0) asset = "H-Launcher.exe";
            return new LauncherLatest
            {
                Version = v,
                Tag = tag,
                Asset = asset,
                Sha256 = sha,
                DownloadApi = (Json.Str(m, "downloadApi") ?? "").Trim(),
                Url = (Json.Str(m, "url") ?? "").Trim(),
                Size = Json.Long(m, "size"),
                PageUrl = "https://github.com/example-owner/example-modpack/releases/tag/" + tag
            };
        }

        /// <summary>
        /// Builds the text for NeedManual results; with no info or no PageUrl, it falls back to the
        /// general releases page and leaves out the version.
        /// </summary>
        public static string ManualMessage(LauncherLatest i)
        {
            string ver = i != null ? i.Version : "";
            string page = (i != null && !string.IsNullOrEmpty(i.PageUrl)) ? i.PageUrl
                          : "https://github.com/example-owner/example-modpack/releases";
            return "Tuto složku nelze přepsat, takže se H-Launcher nemohl sám aktualizovat"
                + (string.IsNullOrEmpty(ver) ? "." : " na " + ver + ".") + "\r\n\r\n"
                + "Stáhni nový H-Launcher ručně:\r\n" + page + "\r\n\r\n"
                + "(Když je repozitář soukromý, stáhni ho z webu Example Community nebo od Karla.)";
        }

        /// <summary>
        /// Prefers the entry assembly so the directory is that of the started executable; any
        /// exception falls back to the AppDomain base directory.
        /// </summary>
        public static string ExeDir()
        {
            try
            {
                string loc = Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location
                           : Assembly.GetExecutingAssembly().Location;
                return Path.GetDirectoryName(loc);
            }
            catch { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string ExePath()
        {
            try
            {
                var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                string loc = asm.Location;
                if (!string.IsNullOrEmpty(loc)) return loc;
            }
            catch { }
            return Path.Combine(ExeDir() ?? ".", "H-Launcher.exe");
        }

        /// <summary>
        /// Deletes both leftover names and ignores errors on each file. If HLAUNCHER_UPDATE_STAMP
        /// names a file, it writes "ok" and the current version there, a record that this version
        /// ran its post-update cleanup.
        /// </summary>
        public static void CleanupOld(string dir = null)
        {
            dir = dir ?? ExeDir();
            if (string.IsNullOrEmpty(dir)) return;
            foreach (string name in new[] { OldName, NewName })
            {
                string p = Path.Combine(dir, name);
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
            string stamp = Environment.GetEnvironmentVariable("HLAUNCHER_UPDATE_STAMP");
            if (!string.IsNullOrWhiteSpace(stamp))
            {
                try { File.WriteAllText(stamp, "ok " + CurrentVersion() + "\r\n"); } catch { }
            }
        }

        /// <summary>
        /// Writes and then deletes a probe file; any failure reports false after a best-effort
        /// removal of the probe.
        /// </summary>
        public static bool IsFolderWritable(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            string probe = Path.Combine(dir, "h-launcher-write-probe.tmp");
            try { File.WriteAllText(probe, "x"); File.Delete(probe); return true; }
            catch { try { if (File.Exists(probe)) File.Delete(probe); } catch { } return false; }
        }

        public static bool UrlAllowed(string u, bool allowGithub)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(u) || !Uri.TryCreate(u, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme == "https" && allowGithub
                && (uri.Host.Equals("api.github.com", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.EndsWith(".githubusercontent.com", StringComparison.OrdinalIgnoreCase)))
                return true;
            return (uri.Scheme == "http" || uri.Scheme == "https")
                && (uri.Host == "127.0.0.1" || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Manifest sources in priority order are a local file from HLAUNCHER_LATEST_FILE, a
        /// loopback-only URL from HLAUNCHER_LATEST_URL, and then the repository contents API under
        /// apiBase or Consts.ApiBase. A rejected URL returns null, and I/O, network and parse
        /// exceptions propagate to the catch in TryApply.
        /// </summary>
        public static LauncherLatest Fetch(string token, string apiBase)
        {
            string file = Environment.GetEnvironmentVariable("HLAUNCHER_LATEST_FILE");
            if (!string.IsNullOrWhiteSpace(file)) return Parse(File.ReadAllText(file));

            string url = Environment.GetEnvironmentVariable("HLAUNCHER_LATEST_URL");
            if (!string.IsNullOrWhiteSpace(url))
            {
                if (!UrlAllowed(url, false)) return null;
                return Parse(ReadString(url, token, HeadTimeoutMs, "application/json"));
            }

            string baseApi = string.IsNullOrWhiteSpace(apiBase) ? Consts.ApiBase : apiBase.TrimEnd('/');
            string api = baseApi + "/repos/example-owner/example-modpack/contents/" + RepoPath
                       + "?ref=" + Uri.EscapeDataString("main");
            // A custom --api-base is used only when the built URL passes the GitHub host check or
            // SyncEngine.ApiBaseAllowed accepts its base.
            if (!UrlAllowed(api, true) && !SyncEngine.ApiBaseAllowed(baseApi)) return null;
            // The GitHub request is skipped when there is no token. A loopback base, accepted by
            // SyncEngine.ApiBaseAllowed, is still queried without one.
            if (string.IsNullOrWhiteSpace(token) && !SyncEngine.ApiBaseAllowed(baseApi)) return null;
            // The raw media type makes the contents API return the file body itself, not a JSON
            // wrapper.
            return Parse(ReadString(api, token, HeadTimeoutMs, "application/vnd.github.raw+json"));
        }

        /// <summary>
        /// If the runtime rejects the combined value, TLS 1.2 alone is set, and a failure there is
        /// ignored too.
        /// </summary>
        static void EnsureTls()
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }
        }

        /// <summary>
        /// Follows redirects itself rather than through HttpWebRequest, so Accept, Authorization
        /// and the API-version header are sent only while the request host equals the first URL's
        /// host. A redirect to a download host therefore goes without the token. A non-https
        /// redirect throws unless UrlAllowed or SyncEngine.ApiBaseAllowed accepts it, at most five
        /// requests are made, and a redirect answer on the fifth throws. The response is returned
        /// open for the caller to dispose.
        /// </summary>
        internal static HttpWebResponse Open(string url, string token, int timeout, string accept)
        {
            EnsureTls();
            string ghHost = new Uri(url).Host;
            for (int hop = 0; hop < 5; hop++)
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = timeout;
                req.ReadWriteTimeout = timeout;
                req.AllowAutoRedirect = false;
                req.UserAgent = "H-Launcher/" + Consts.Version;
                req.AutomaticDecompression = DecompressionMethods.None;
                if (string.Equals(req.RequestUri.Host, ghHost, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(accept)) req.Accept = accept;
                    if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
                    req.Headers["X-GitHub-Api-Version"] = "2022-11-28";
                }
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

                int code = (int)resp.StatusCode;
                string loc = resp.Headers["Location"];
                if (code >= 300 && code < 400 && !string.IsNullOrEmpty(loc))
                {
                    // Location may be relative, so it is resolved against the current request URI.
                    string next = new Uri(req.RequestUri, loc).ToString();
                    resp.Close();
                    if (!next.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        && !UrlAllowed(next, false) && !SyncEngine.ApiBaseAllowed(next))
                        throw new InvalidOperationException("nezabezpečené přesměrování");
                    url = next; continue;
                }
                return resp;
            }
            throw new InvalidOperationException("příliš mnoho přesměrování");
        }

        /// <summary>
        /// Anything other than 200 throws; the 256 KiB character limit is checked after the whole
        /// body has been read.
        /// </summary>
        static string ReadString(string url, string token, int timeout, string accept)
        {
            using (HttpWebResponse resp = Open(url, token, timeout, accept))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new InvalidOperationException("HTTP " + (int)resp.StatusCode);
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string text = sr.ReadToEnd();
                    if (text.Length > 256 * 1024) throw new InvalidOperationException("odpověď je moc velká");
                    return text;
                }
            }
        }

        /// <summary>
        /// Streams the body in 64 KiB chunks into a newly created file. When expectedSize is above
        /// zero, it is compared with a declared Content-Length before writing and with the byte
        /// total at the end, and Consts.MaxFile caps the total during the copy; a failed check
        /// leaves the partial file at dest.
        /// </summary>
        public static void DownloadTo(string url, string token, string dest, string accept, int timeout, long expectedSize)
        {
            // The CreateNew mode below fails on an existing file, so a leftover from an earlier
            // attempt is removed first.
            if (File.Exists(dest)) File.Delete(dest);
            using (HttpWebResponse resp = Open(url, token, timeout, accept))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new InvalidOperationException("HTTP " + (int)resp.StatusCode);
                long declared = resp.ContentLength;
                if (expectedSize > 0 && declared > 0 && declared != expectedSize)
                    throw new InvalidOperationException("velikost nesedí");
                using (Stream rs = resp.GetResponseStream())
                using (var fs = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[64 * 1024];
                    long total = 0;
                    int n;
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        total += n;
                        if (total > Consts.MaxFile) throw new InvalidOperationException("soubor je moc velký");
                    }
                    if (expectedSize > 0 && total != expectedSize)
                        throw new InvalidOperationException("velikost nesedí");
                }
            }
        }

        /// <summary>
        /// A manifest url takes priority and is returned only if it is loopback or an existing
        /// local path. Otherwise the release is read by tag, or at DownloadApi, and the url of the
        /// first asset whose name matches Asset case-insensitively is returned; null means there is
        /// no usable source.
        /// </summary>
        public static string ResolveDownloadUrl(LauncherLatest info, string token, string apiBase)
        {
            if (info == null) return null;
            if (!string.IsNullOrEmpty(info.Url))
            {
                if (UrlAllowed(info.Url, false) || File.Exists(info.Url)) return info.Url;
                return null;
            }
            string baseApi = string.IsNullOrWhiteSpace(apiBase) ? Consts.ApiBase : apiBase.TrimEnd('/');
            string api = string.IsNullOrEmpty(info.DownloadApi)
                       ? baseApi + "/repos/example-owner/example-modpack/releases/tags/" + info.Tag
                       : info.DownloadApi;
            if (!UrlAllowed(api, true) && !SyncEngine.ApiBaseAllowed(api)) return null;
            string text = ReadString(api, token, HeadTimeoutMs, "application/vnd.github+json");
            var m = Json.Parse(text);
            if (m == null || !m.ContainsKey("assets")) return null;
            object a = m["assets"];
            // A string is IEnumerable too, so it is excluded explicitly, and only a collection of
            // objects is walked.
            IEnumerable items = a as IEnumerable;
            if (items == null || a is string) return null;
            foreach (object o in items)
            {
                var am = o as Dictionary<string, object>;
                if (am == null) continue;
                if (!string.Equals(Json.Str(am, "name"), info.Asset, StringComparison.OrdinalIgnoreCase)) continue;
                string u = Json.Str(am, "url");
                return string.IsNullOrEmpty(u) ? null : u;
            }
            return null;
        }

        /// <summary>
        /// Moves the running executable to the .old name and the new file into its place. If the
        /// second move fails, the original is moved back while its path is still free; if the stale
        /// .old file cannot be deleted, nothing is changed.
        /// </summary>
        public static bool Swap(string runningExe, string newFile)
        {
            string oldPath = Path.Combine(Path.GetDirectoryName(runningExe), OldName);
            try
            {
                if (File.Exists(oldPath)) File.Delete(oldPath);
            }
            catch { return false; }
            try { File.Move(runningExe, oldPath); }
            catch { return false; }
            try { File.Move(newFile, runningExe); }
            catch
            {
                try
                {
                    if (!File.Exists(runningExe) && File.Exists(oldPath))
                        File.Move(oldPath, runningExe);
                }
                catch { }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds quotes only when there is a space, tab or quote, with embedded quotes
        /// backslash-escaped: a"b c becomes "a\"b c". Backslashes before a quote or at the end
        /// are doubled, so C:\a b\ becomes "C:\a b\\" and does not escape the closing quote.
        /// </summary>
        public static string QuoteArg(string a)
        {
            if (string.IsNullOrEmpty(a)) return "\"\"";
            if (a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            string s = System.Text.RegularExpressions.Regex.Replace(a, @"(\\*)""", @"$1$1\""");
            return "\"" + System.Text.RegularExpressions.Regex.Replace(s, @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Drops any --updated and --no-self-update, quotes the remaining arguments and appends
        /// extra. For example, {"--sync", "C:\My Mods"} with "--updated" gives --sync "C:\My Mods"
        /// --updated.
        /// </summary>
        public static string BuildArgs(string[] original, string extra)
        {
            var list = new List<string>();
            if (original != null)
                foreach (string a in original)
                    if (!string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(a, "--no-self-update", StringComparison.OrdinalIgnoreCase))
                        list.Add(QuoteArg(a));
            list.Add(QuoteArg(extra));
            return string.Join(" ", list.ToArray());
        }

        /// <summary>
        /// Starts the swapped-in file in its own directory with --updated appended and without the
        /// three override variables, so the child reads the real manifest and reports its real
        /// version. HLAUNCHER_UPDATE_STAMP is kept, so the child's CleanupOld can write it.
        /// </summary>
        public static bool LaunchReplacement(string exe, string[] originalArgs)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = BuildArgs(originalArgs, "--updated"),
                UseShellExecute = false
            };
            psi.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
            psi.EnvironmentVariables.Remove("HLAUNCHER_FAKE_VERSION");
            psi.EnvironmentVariables.Remove("HLAUNCHER_LATEST_FILE");
            psi.EnvironmentVariables.Remove("HLAUNCHER_LATEST_URL");
            return Process.Start(psi) != null;
        }

        /// <summary>
        /// Exceptions anywhere inside, a failed hash check and an unusable source all end as
        /// Continue, so the current executable keeps running. NeedManual comes only from an
        /// unwritable folder, a failed Swap or a failed relaunch. Only a strictly newer, parsable
        /// version proceeds, and with launch false the swap happens but no process is started.
        /// </summary>
        public static SelfUpdateResult TryApply(string exePath, string token, string apiBase,
                                                string[] args, Action<string> status, bool launch)
        {
            try
            {
                LauncherLatest info = Fetch(token, apiBase);
                if (info == null) return SelfUpdateResult.Continue();
                int cmp;
                if (!TryCompareVersions(info.Version, CurrentVersion(), out cmp) || cmp <= 0)
                    return SelfUpdateResult.Continue();

                string dir = Path.GetDirectoryName(exePath);
                // The writability test runs before any download, so a read-only install folder
                // gets the manual message after fetching only the manifest.
                if (!IsFolderWritable(dir)) return SelfUpdateResult.Manual(info, ManualMessage(info));

                string msg = "Aktualizuji launcher na " + info.Version + "…";
                if (status != null) status(msg);
                try
                {
                    // HLAUNCHER_STATUS_FILE, when set, gets each status line appended whatever the
                    // callback does, and write errors are ignored.
                    string sf = Environment.GetEnvironmentVariable("HLAUNCHER_STATUS_FILE");
                    if (!string.IsNullOrWhiteSpace(sf)) File.AppendAllText(sf, msg + Environment.NewLine);
                }
                catch { }

                string candidate;
                string newExe = Path.Combine(dir, NewName);
                // A manifest url naming an existing local file is copied directly; the file:
                // prefix marks this case for the branch below and is stripped before the copy.
                if (!string.IsNullOrEmpty(info.Url) && File.Exists(info.Url))
                {
                    candidate = "file:" + info.Url;
                }
                else
                {
                    candidate = ResolveDownloadUrl(info, token, apiBase);
                }
                if (string.IsNullOrEmpty(candidate)) return SelfUpdateResult.Continue();

                if (candidate.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    File.Copy(candidate.Substring(5), newExe, true);
                else
                {
                    string accept = (UrlAllowed(candidate, true)
                                     && candidate.IndexOf("/releases/assets/", StringComparison.OrdinalIgnoreCase) >= 0)
                        ? "application/octet-stream"
                        : "application/octet-stream";
                    DownloadTo(candidate, token, newExe, accept, DownloadTimeoutMs, info.Size);
                }

                // The copied or downloaded file must match the manifest hash; on a mismatch it is
                // deleted and the current version continues.
                if (!string.Equals(Util.FileSha(newExe), info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(newExe); }
                    catch { }
                    return SelfUpdateResult.Continue();
                }

                if (!Swap(exePath, newExe))
                {
                    try { if (File.Exists(newExe)) File.Delete(newExe); } catch { }
                    return SelfUpdateResult.Manual(info, ManualMessage(info));
                }

                if (!launch) return SelfUpdateResult.Relaunched(info);
                // The swap has already happened, so a failed start reports the manual message
                // although the new file is in place.
                if (!LaunchReplacement(exePath, args)) return SelfUpdateResult.Manual(info, ManualMessage(info));
                return SelfUpdateResult.Relaunched(info);
            }
            catch
            {
                return SelfUpdateResult.Continue();
            }
        }

        /// <summary>
        /// Updates the executable this process was started from and starts the replacement with the
        /// original arguments.
        /// </summary>
        public static SelfUpdateResult TryAtStartup(string[] args, string token, string apiBase, Action<string> status)
        {
            return TryApply(ExePath(), token, apiBase, args, status, true);
        }
    }
}
