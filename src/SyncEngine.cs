using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace MoriaModLauncher
{
    /// <summary>
    /// Counts of an uninstall. Tracked is the number of entries in the installed state.
    /// </summary>
    public class UninstallResult
    {
        public int Tracked, Removed, Restored, ConfigBacked;
    }

    /// <summary>
    /// Reads the mod set from the repository, compares it with the game folder and the installed
    /// state, and applies the difference. Every request goes through SelfUpdate.Open, so the token
    /// reaches only the first host.
    /// </summary>
    public class SyncEngine
    {
        private const string RawType = "application/vnd.github.raw+json";
        private readonly string token, gameDir, stateDir, backupDir, apiBase;

        public bool DryRun;
        public Action<string, LogLevel> Log;
        public Action<long, long, string> Progress;

        /// <summary>
        /// A null or blank apiBase means GitHub itself (Consts.ApiBase).
        /// </summary>
        public SyncEngine(string token, string gameDir, string stateDir, string backupDir, string apiBase)
        {
            this.token = token;
            this.gameDir = gameDir;
            this.stateDir = stateDir;
            this.backupDir = backupDir;
            this.apiBase = string.IsNullOrWhiteSpace(apiBase) ? Consts.ApiBase : apiBase.TrimEnd('/');
        }

        /// <summary>
        /// Only http(s) on 127.0.0.1 or localhost, for tests and stand-ins. Null gives false.
        /// </summary>
        public static bool ApiBaseAllowed(string url)
        {
            return SelfUpdate.UrlAllowed(url, false);
        }

        private void Say(string m, LogLevel l)
        {
            if (Log != null) Log(m, l);
        }

        /// <summary>
        /// Contents API address of a file of the mod set. Each segment is escaped, since names may
        /// hold spaces.
        /// </summary>
        private string Url(string rel)
        {
            string path = string.Join("/", (Consts.Prefix + "/" + rel).Split('/').Select(Uri.EscapeDataString));
            return apiBase + "/repos/" + Consts.Repo + "/contents/" + path + "?ref=" + Uri.EscapeDataString(Consts.Ref);
        }

        /// <summary>
        /// Runs one request and maps its failures to the exit codes of the command line: no answer
        /// gives 4, a refused token 5, any other HTTP status a plain error naming what was asked.
        /// Without a token only a loopback base is asked.
        /// </summary>
        private T Request<T>(string what, Func<T> call)
        {
            if (string.IsNullOrEmpty(token) && !ApiBaseAllowed(apiBase))
                throw new SyncException(5, "Chybí přístupový token (tento H-Launcher ho nemá vestavěný).");
            try { return call(); }
            catch (WebException e)
            {
                var resp = e.Response as HttpWebResponse;
                if (resp == null) throw new SyncException(4, "GitHub není dostupný (" + e.Message + ").");
                int code = (int)resp.StatusCode;
                if (code == 401 || code == 403)
                    throw new SyncException(5, "GitHub odmítl přístupový token (HTTP " + code + ") – token je neplatný nebo vypršel.");
                throw new Exception(what + ": GitHub vrátil HTTP " + code + ".");
            }
            catch (Exception e) { throw new Exception(what + ": " + e.Message); }
        }

        public Manifest FetchManifest()
        {
            string text = Request("Manifest", () =>
            {
                using (HttpWebResponse resp = SelfUpdate.Open(Url("manifest.json"), token, SelfUpdate.HeadTimeoutMs, RawType))
                {
                    if (resp.StatusCode != HttpStatusCode.OK) throw new Exception("HTTP " + (int)resp.StatusCode);
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
                }
            });
            return Manifest.Parse(text.TrimStart('\ufeff'));
        }

        public string LocalVersion()
        {
            return InstalledState.Load(stateDir, gameDir).ModSetVersion;
        }

        /// <summary>
        /// Compares the manifest with the game folder and the installed state. Writes nothing.
        /// </summary>
        public SyncPlan BuildPlan(Manifest m)
        {
            InstalledState st = InstalledState.Load(stateDir, gameDir);
            var plan = new SyncPlan { Manifest = m };
            var inSet = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (ModFile f in m.Files)
            {
                string p = Util.Local(gameDir, f.Path);
                bool exists = File.Exists(p);
                var it = new PlanItem { File = f, Rel = f.Path };
                if (exists && Util.FileSha(p) == f.Sha) it.Action = PlanItem.Kind.UpToDate;
                // A settings file the player already has is never overwritten.
                else if (exists && f.KeepLocal) it.Action = PlanItem.Kind.KeepLocal;
                else
                {
                    it.Action = PlanItem.Kind.Download;
                    it.Note = exists ? "změněno" : "nový";
                    // A file we did not install is an original or the player's own: keep a copy.
                    it.NeedsBackup = exists && !st.Files.ContainsKey(f.Path);
                }
                plan.Items.Add(it);
            }
            foreach (var kv in st.Files)
            {
                if (inSet.Contains(kv.Key)) continue;
                string p = Util.Local(gameDir, kv.Key);
                var it = new PlanItem { Rel = kv.Key };
                if (!string.IsNullOrEmpty(kv.Value.Backup) && File.Exists(kv.Value.Backup)) it.Action = PlanItem.Kind.Restore;
                else if (!File.Exists(p)) continue;
                else if (Util.FileSha(p) == kv.Value.Sha) { it.Action = PlanItem.Kind.Remove; it.Note = "už není v sadě modů"; }
                else it.Action = PlanItem.Kind.LeaveModified;
                plan.Items.Add(it);
            }
            return plan;
        }

        /// <summary>
        /// Applies the plan. Each download is verified (size, SHA-256) in a temporary file before
        /// it replaces anything, and the state is saved after each finished file, so a failed sync
        /// keeps what was already installed.
        /// </summary>
        public void Execute(SyncPlan plan)
        {
            InstalledState st = InstalledState.Load(stateDir, gameDir);
            long done = 0, total = plan.DownloadBytes;
            int downloads = plan.Of(PlanItem.Kind.Download).Count();
            string dry = DryRun ? "(zkouška) " : "";
            foreach (PlanItem it in plan.Items)
            {
                string p = Util.Local(gameDir, it.Rel);
                InstalledEntry old;
                st.Files.TryGetValue(it.Rel, out old);
                switch (it.Action)
                {
                    case PlanItem.Kind.Download:
                        Say(dry + "Stahuji " + it.Rel + " (" + Util.Size(it.File.Size) + ", " + it.Note + ")", LogLevel.Detail);
                        if (DryRun) break;
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        string tmp = p + ".download";
                        try
                        {
                            Request("Soubor " + it.Rel, () =>
                            {
                                SelfUpdate.DownloadTo(Url(it.Rel), token, tmp, RawType, SelfUpdate.DownloadTimeoutMs, it.File.Size);
                                if (Util.FileSha(tmp) != it.File.Sha) throw new Exception("SHA-256 nesedí s manifestem");
                                return 0;
                            });
                        }
                        catch { File.Delete(tmp); throw; }
                        string backup = old != null ? old.Backup : "";
                        if (it.NeedsBackup)
                        {
                            backup = Util.Local(backupDir, it.Rel);
                            Directory.CreateDirectory(Path.GetDirectoryName(backup));
                            File.Copy(p, backup, true);
                            Say("Záloha nahrazeného souboru: " + Path.GetFileName(it.Rel) + " → " + backupDir, LogLevel.Warn);
                        }
                        if (File.Exists(p)) File.Delete(p);
                        File.Move(tmp, p);
                        st.Files[it.Rel] = new InstalledEntry { Sha = it.File.Sha, Backup = backup, KeepLocal = it.File.KeepLocal };
                        st.Save(gameDir);
                        done += it.File.Size;
                        if (Progress != null) Progress(done, total, it.Rel);
                        break;
                    case PlanItem.Kind.Remove:
                        Say(dry + "Odebírám " + it.Rel + " (" + it.Note + ")", LogLevel.Detail);
                        if (DryRun) break;
                        File.Delete(p);
                        st.Files.Remove(it.Rel);
                        st.Save(gameDir);
                        break;
                    case PlanItem.Kind.Restore:
                        Say(dry + "Vracím původní soubor " + it.Rel, LogLevel.Detail);
                        if (DryRun) break;
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        File.Copy(old.Backup, p, true);
                        st.Files.Remove(it.Rel);
                        st.Save(gameDir);
                        break;
                    case PlanItem.Kind.LeaveModified:
                        Say("Ponechávám ručně změněný soubor " + it.Rel, LogLevel.Warn);
                        break;
                }
            }
            if (DryRun) return;
            // Every file of the set is in place now; files that left it are no longer ours.
            var files = new Dictionary<string, InstalledEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (ModFile f in plan.Manifest.Files)
            {
                InstalledEntry old;
                st.Files.TryGetValue(f.Path, out old);
                files[f.Path] = new InstalledEntry { Sha = f.Sha, Backup = old != null ? old.Backup : "", KeepLocal = f.KeepLocal };
            }
            st.Files = files;
            st.ModSetVersion = plan.Manifest.Version;
            st.LastSync = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            st.Save(gameDir);
            // A download that fails its check throws, so reaching here means all were verified.
            Say("Ověřeno " + downloads + "/" + downloads + " souborů (SHA-256).", LogLevel.Ok);
        }

        /// <summary>
        /// Deals with what the old Nexus collection left behind, after a check and a sync alike:
        /// matching leftovers are deleted only when apply is set outside a dry run. Returns
        /// StubMoviesMessage when an intro movie is still an empty stub, else null.
        /// </summary>
        public string AfterSync(Manifest m, bool apply)
        {
            InstalledState st = InstalledState.Load(stateDir, gameDir);
            var ours = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var kv in NexusLeftovers.Files)
            {
                string p = Util.Local(gameDir, kv.Key);
                if (ours.Contains(kv.Key) || st.Files.ContainsKey(kv.Key) || !File.Exists(p)) continue;
                if (!kv.Value.Contains("*") && !kv.Value.Contains(Util.FileSha(p))) continue;
                if (apply && !DryRun)
                {
                    File.Delete(p);
                    Say("Smazán zbytek starého modu (Nexus): " + kv.Key, LogLevel.Warn);
                }
                else Say("Nalezen zbytek starého modu (Nexus): " + kv.Key, LogLevel.Warn);
            }
            string movies = Util.Local(gameDir, "Moria/Content/Movies");
            if (Directory.Exists(movies) && Directory.GetFiles(movies).Any(f =>
                    NexusLeftovers.IntroMovies.Contains(Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase)
                    && NexusLeftovers.StubSizes.Contains(new FileInfo(f).Length)))
                return NexusLeftovers.StubMoviesMessage;
            return null;
        }

        /// <summary>
        /// Removes what the launcher installed: settings files are first copied to
        /// stateDir\removed_(time), originals come back from their backups, the rest is deleted.
        /// With a manifest, its files found in place with the manifest's hash count as ours even
        /// when the state misses them. A dry run only counts.
        /// </summary>
        public UninstallResult Uninstall(Manifest m)
        {
            InstalledState st = InstalledState.Load(stateDir, gameDir);
            var r = new UninstallResult { Tracked = st.Files.Count };
            var files = new Dictionary<string, InstalledEntry>(st.Files, StringComparer.OrdinalIgnoreCase);
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (m != null)
                foreach (ModFile f in m.Files)
                {
                    if (f.KeepLocal) keep.Add(f.Path);
                    string p = Util.Local(gameDir, f.Path);
                    if (!files.ContainsKey(f.Path) && File.Exists(p) && Util.FileSha(p) == f.Sha)
                        files[f.Path] = new InstalledEntry { Sha = f.Sha, KeepLocal = f.KeepLocal };
                }
            string removedDir = Path.Combine(stateDir, "removed_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            foreach (var kv in files)
            {
                string p = Util.Local(gameDir, kv.Key);
                if ((kv.Value.KeepLocal || keep.Contains(kv.Key)) && File.Exists(p))
                {
                    r.ConfigBacked++;
                    if (!DryRun)
                    {
                        string copy = Util.Local(removedDir, kv.Key);
                        Directory.CreateDirectory(Path.GetDirectoryName(copy));
                        File.Copy(p, copy, true);
                    }
                }
                if (!string.IsNullOrEmpty(kv.Value.Backup) && File.Exists(kv.Value.Backup))
                {
                    r.Restored++;
                    if (!DryRun) { Directory.CreateDirectory(Path.GetDirectoryName(p)); File.Copy(kv.Value.Backup, p, true); }
                }
                else if (File.Exists(p))
                {
                    r.Removed++;
                    if (!DryRun) File.Delete(p);
                }
            }
            if (DryRun) return r;
            st.Files.Clear();
            st.ModSetVersion = "";
            st.Save(gameDir);
            Say("Odebráno " + r.Removed + " souborů, vráceno " + r.Restored + " původních.", LogLevel.Warn);
            if (r.ConfigBacked > 0)
                Say("Tvoje nastavení módů je v " + removedDir + ". Při příští synchronizaci se samo nevrátí.", LogLevel.Info);
            Say("HOTOVO – módy jsou odebrány, hra je bez naší sady. Uložené pozice jsem nesahel.", LogLevel.Ok);
            return r;
        }
    }
}
