/*
 * Holds the model and helpers behind mod syncing. InstalledState records, per game folder, which
 * files were installed, with their hash and backup path. Manifest parses and validates the remote
 * mod list into ModFile and ModComponent entries. Util supplies hashing, temp-then-replace writes
 * and size text, and Game finds Return to Moria installs through Epic manifests, Steam registry
 * and library files and fixed folders, then launches one. Both state and manifest go through Json.
 */
namespace MoriaModLauncher {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Stav nainstalovaných modů – sledujeme co jsme nainstalovali, abychom mohli bezpečně aktualizovat a smazat.
    /// </summary>
    public class InstalledEntry {
        public string Sha;
        /// <summary>
        /// Save stores null as an empty string, and Json.Str also returns an empty string for a
        /// missing key, so this reloads as empty rather than null.
        /// </summary>
        public string Backup;
        public bool KeepLocal;
    }

    /// <summary>
    /// Persistentní stav nainstalovaných modů – všechny soubory které jsme instalovali.
    /// </summary>
    public class InstalledState {
        public string ModSetVersion = "";
        public string LastSync = "";
        /// <summary>
        /// Keys are relative paths compared case-insensitively, so differently cased spellings of
        /// one file share a single entry.
        /// </summary>
        public Dictionary<string, InstalledEntry> Files = new Dictionary<string, InstalledEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only Load sets this, from FileFor, and Save writes here, so an instance meant for saving
        /// must come from Load.
        /// </summary>
        private string path;

        /// <summary>
        /// The full game path has trailing backslashes removed, is lowercased and hashed, and the
        /// first 12 hex chars are kept. For example, C:\Games\Moria\ and c:\games\moria map to the
        /// same installed_&lt;12 hex&gt;.json.
        /// </summary>
        private static string FileFor(string stateDir, string gameDir) {
            using (SHA256 sha = SHA256.Create()) {
                string id = Util.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(gameDir).TrimEnd('\\').ToLowerInvariant()))).Substring(0, 12);
                return Path.Combine(stateDir, "installed_" + id + ".json");
            }
        }

        /// <summary>
        /// Any read or parse failure is swallowed, keeping whatever was filled in so far, and path
        /// is set before the try. A files value that is not an object still gets an entry, with
        /// empty Sha and Backup and KeepLocal false, because the Json helpers accept a null
        /// dictionary.
        /// </summary>
        public static InstalledState Load(string stateDir, string gameDir) {
            InstalledState s = new InstalledState { path = FileFor(stateDir, gameDir) };
            try {
                if (File.Exists(s.path)) {
                    Dictionary<string, object> d = Json.Parse(File.ReadAllText(s.path, Encoding.UTF8));
                    s.ModSetVersion = Json.Str(d, "modSetVersion");
                    s.LastSync = Json.Str(d, "lastSync");
                    object o;
                    if (d.TryGetValue("files", out o)) {
                        Dictionary<string, object> fs = o as Dictionary<string, object>;
                        if (fs != null) foreach (var kv in fs) {
                            Dictionary<string, object> e = kv.Value as Dictionary<string, object>;
                            s.Files[kv.Key] = new InstalledEntry { Sha = Json.Str(e, "sha256"), Backup = Json.Str(e, "backup"), KeepLocal = Json.Bool(e, "keepLocal") };
                        }
                    }
                }
            } catch { }
            return s;
        }

        public void Save(string gameDir) {
            Dictionary<string, object> f = new Dictionary<string, object>();
            // Sorting by key ignoring case gives the file a stable order from one save to the
            // next.
            foreach (var kv in Files.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)) f[kv.Key] = new Dictionary<string, object> { { "sha256", kv.Value.Sha }, { "backup", kv.Value.Backup ?? "" }, { "keepLocal", kv.Value.KeepLocal } };
            // Load never reads gameDir back; it finds the file through the hashed path instead.
            Dictionary<string, object> d = new Dictionary<string, object> { { "gameDir", gameDir }, { "modSetVersion", ModSetVersion }, { "lastSync", LastSync }, { "files", f } };
            Util.WriteAtomic(path, Json.Write(d));
        }
    }

    /// <summary>
    /// Soubor z manifestu modů – cesta, hash a velikost.
    /// </summary>
    public class ModFile {
        public string Path;
        public long Size;
        public string Sha;
        public string Component;
        public bool HostOnly;
        public bool KeepLocal;
    }

    public class ModComponent {
        public string Id;
        public string Name;
        public bool HostOnly;
        public bool Published;
    }

    /// <summary>
    /// Mod manifest – parsování manifestu s mod komponentami.
    /// </summary>
    public class Manifest {
        public string Version;
        public string Generated;
        public List<ModFile> Files = new List<ModFile>();
        public List<ModComponent> Components = new List<ModComponent>();

        /// <summary>
        /// The first bad file entry throws, so a caller never receives a partly checked list.
        /// </summary>
        public static Manifest Parse(string text) {
            // Parse gives null when the top level is not an object, which leads to this error;
            // malformed text throws from the serializer instead.
            Dictionary<string, object> d = Json.Parse(text) ?? throw new Exception("Manifest není platný JSON.");
            // Json.Long returns -1 when protocol is missing or not numeric, so such manifests also
            // fail here.
            if (Json.Str(d, "app") != "MoriaMods" || Json.Long(d, "protocol") != 2) throw new Exception("Neznámý formát manifestu – stáhni si novější launcher.");
            Manifest m = new Manifest { Version = Json.Str(d, "modSetVersion"), Generated = Json.Str(d, "generated") };
            object comps;
            // Components are optional, items that are not objects are skipped, and no component
            // field is checked.
            if (d.TryGetValue("components", out comps)) { object[] arr = comps as object[]; if (arr != null) foreach (Dictionary<string, object> c in arr.OfType<Dictionary<string, object>>()) m.Components.Add(new ModComponent { Id = Json.Str(c, "id"), Name = Json.Str(c, "name"), HostOnly = Json.Bool(c, "hostOnly"), Published = Json.Bool(c, "published") }); }
            object fs;
            // The files array is required, but an empty one passes and gives a manifest with no
            // files.
            if (!d.TryGetValue("files", out fs) || !(fs is object[])) throw new Exception("Manifest neobsahuje soubory.");
            object[] items = (object[])fs;
            // The cap counts raw items, including ones that are not objects and that the loop
            // below skips.
            if (items.Length > 2000) throw new Exception("Manifest obsahuje příliš mnoho souborů.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> f in items.OfType<Dictionary<string, object>>()) {
                // A missing sha256 becomes "" and a missing size becomes -1, and the checks below
                // reject both. Lowercasing the hash lets uppercase hex pass ShaRe.
                ModFile mf = new ModFile { Path = Json.Str(f, "path"), Size = Json.Long(f, "size"), Sha = Json.Str(f, "sha256").ToLowerInvariant(), Component = Json.Str(f, "component"), HostOnly = Json.Bool(f, "hostOnly"), KeepLocal = Json.Bool(f, "keepLocal") };
                // PathRe allows dots inside segments, so a ".." segment would match it. The extra
                // check rejects any path containing "..", including names like a..b.pak.
                if (!Consts.PathRe.IsMatch(mf.Path) || mf.Path.Contains("..")) throw new Exception("Manifest obsahuje nepovolenou cestu: " + mf.Path);
                if (!Consts.ShaRe.IsMatch(mf.Sha)) throw new Exception("Neplatný hash u " + mf.Path);
                // Size 0 is allowed, and the upper bound is 536870912 bytes.
                if (mf.Size < 0 || mf.Size > Consts.MaxFile) throw new Exception("Neplatná velikost u " + mf.Path);
                // Duplicates are found ignoring case, so Moria/Binaries/Win64/A.dll and
                // Moria/Binaries/Win64/a.dll clash, matching how InstalledState keys its files.
                if (!seen.Add(mf.Path)) throw new Exception("Duplicitní soubor v manifestu: " + mf.Path);
                m.Files.Add(mf);
            }
            return m;
        }

        /// <summary>
        /// Falls back to the id itself when no component has it; with duplicate ids the first one
        /// wins.
        /// </summary>
        public string ComponentName(string id) { return Components.FirstOrDefault(c => c.Id == id)?.Name ?? id; }
    }

    /// <summary>
    /// Pomocné funkce pro hash, JSON atomic write, velikost souboru.
    /// </summary>
    public static class Util {
        /// <summary>
        /// Writes two lowercase hex digits per byte, for example {0x0A, 0xFF} gives 0aff.
        /// </summary>
        public static string Hex(byte[] b) { StringBuilder sb = new StringBuilder(b.Length * 2); foreach (byte x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }

        /// <summary>
        /// The file is opened read-only while allowing other handles to read, write or delete it,
        /// and read through a 64 KB buffer.
        /// </summary>
        public static string FileSha(string p) { using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536)) using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(fs)); }

        /// <summary>
        /// Writes UTF-8 without a BOM to path.tmp, then uses File.Replace if the target exists and
        /// File.Move otherwise. A leftover .tmp is overwritten by WriteAllText.
        /// </summary>
        public static void WriteAtomic(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); string tmp = path + ".tmp"; File.WriteAllText(tmp, text, new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }

        /// <summary>
        /// Thresholds are binary: 1023 gives 1023 B, 1536 gives 1.5 kB and 1048576 gives 1.0 MB,
        /// with the decimal mark taken from the current culture.
        /// </summary>
        public static string Size(long b) { if (b < 1024) return b + " B"; if (b < 1048576) return (b / 1024.0).ToString("0.0") + " kB"; return (b / 1048576.0).ToString("0.0") + " MB"; }

        /// <summary>
        /// Forward slashes become backslashes before the combine. Path.Combine returns rel alone if
        /// rel is rooted.
        /// </summary>
        public static string Local(string gameDir, string rel) { return Path.Combine(gameDir, rel.Replace('/', '\\')); }
    }

    /// <summary>
    /// Detekce instalací Return to Moria – Epic Games Launcher + Steam VDF parsování.
    /// </summary>
    public class GameInstall {
        public string Root;
        public string Kind;
        public string Uri;
        public override string ToString() { return Root + "  (" + Kind + ")"; }
    }

    public static class Game {
        /// <summary>
        /// A folder counts as a game root if it holds the shipping exe or Content\Paks; path errors
        /// count as not a root.
        /// </summary>
        public static bool IsMoriaRoot(string p) { try { return !String.IsNullOrWhiteSpace(p) && (File.Exists(Path.Combine(p, @"Moria\Binaries\Win64\Moria-Win64-Shipping.exe")) || Directory.Exists(Path.Combine(p, @"Moria\Content\Paks"))); } catch { return false; } }

        public static bool IsRunning() { foreach (string n in new[] { "Moria-Win64-Shipping", "Moria", "Moria-Win64-Test", "MoriaServer-Win64-Shipping" }) { try { var p = System.Diagnostics.Process.GetProcessesByName(n); bool any = p.Length > 0; foreach (var x in p) x.Dispose(); if (any) return true; } catch { } } return false; }

        /// <summary>
        /// Skips blank roots, trims whitespace and trailing slashes, requires IsMoriaRoot, and
        /// drops a root already listed in any casing. As a result, the first source to report an
        /// install keeps its kind and URI.
        /// </summary>
        private static void Add(List<GameInstall> l, string root, string kind, string uri) { if (String.IsNullOrWhiteSpace(root)) return; root = root.Trim().TrimEnd('\\', '/'); if (!IsMoriaRoot(root)) return; if (l.Any(x => String.Equals(x.Root, root, StringComparison.OrdinalIgnoreCase))) return; l.Add(new GameInstall { Root = root, Kind = kind, Uri = uri }); }

        /// <summary>
        /// Sources run in a fixed order: Epic manifests, then Steam libraries, then hard-coded
        /// folders. Each source and each file is wrapped so that one failure does not stop the
        /// rest.
        /// </summary>
        public static List<GameInstall> Detect() {
            List<GameInstall> found = new List<GameInstall>();
            try {
                string md = @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests";
                // An item counts when Moria appears in any of four fields. The launch URI is built
                // only when namespace, item id and app name are all non-empty; otherwise the
                // install is added with no URI.
                if (Directory.Exists(md)) foreach (string f in Directory.GetFiles(md, "*.item")) { try { Dictionary<string, object> d = Json.Parse(File.ReadAllText(f, Encoding.UTF8)); string all = Json.Str(d, "DisplayName") + " " + Json.Str(d, "AppName") + " " + Json.Str(d, "InstallLocation") + " " + Json.Str(d, "LaunchExecutable"); if (all.IndexOf("Moria", StringComparison.OrdinalIgnoreCase) < 0) continue; string u = null; string ns = Json.Str(d, "CatalogNamespace"), it = Json.Str(d, "CatalogItemId"), an = Json.Str(d, "AppName"); if (ns != "" && it != "" && an != "") u = "com.epicgames.launcher://apps/" + ns + "%3A" + it + "%3A" + an + "?action=launch&silent=true"; Add(found, Json.Str(d, "InstallLocation"), "Epic", u); } catch { } }
            } catch { }
            try {
                List<string> libs = new List<string>();
                foreach (var reg in new[] { new { k = Microsoft.Win32.Registry.LocalMachine, p = @"SOFTWARE\WOW6432Node\Valve\Steam" }, new { k = Microsoft.Win32.Registry.LocalMachine, p = @"SOFTWARE\Valve\Steam" }, new { k = Microsoft.Win32.Registry.CurrentUser, p = @"Software\Valve\Steam" } }) {
                    // Takes the Steam folder from any of three registry places, then each library
                    // path listed in libraryfolders.vdf, turning doubled backslashes into single
                    // ones. The list is deduplicated ignoring case.
                    try { using (Microsoft.Win32.RegistryKey k = reg.k.OpenSubKey(reg.p)) { string sp = (k?.GetValue("InstallPath") ?? k?.GetValue("SteamPath")) as string; if (String.IsNullOrEmpty(sp)) continue; sp = sp.Replace('/', '\\').TrimEnd('\\'); if (!libs.Contains(sp, StringComparer.OrdinalIgnoreCase)) libs.Add(sp); string vdf = Path.Combine(sp, @"steamapps\libraryfolders.vdf"); if (File.Exists(vdf)) foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)""")) { string lp = m.Groups[1].Value.Replace(@"\\", "\\"); if (!libs.Contains(lp, StringComparer.OrdinalIgnoreCase)) libs.Add(lp); } } } catch { }
                }
                // Any app manifest mentioning Moria gives the folder
                // steamapps\common\<installdir>, and the numeric id from its file name is used for
                // the URI. Add still checks that the folder is a game root.
                foreach (string lib in libs) { string sa = Path.Combine(lib, "steamapps"); if (!Directory.Exists(sa)) continue; foreach (string acf in Directory.GetFiles(sa, "appmanifest_*.acf")) { try { string t = File.ReadAllText(acf); if (t.IndexOf("Moria", StringComparison.OrdinalIgnoreCase) < 0) continue; string id = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(acf), @"appmanifest_(\d+)\.acf").Groups[1].Value; var dirMatch = System.Text.RegularExpressions.Regex.Match(t, @"""installdir""\s+""([^""]+)"""); if (dirMatch.Success && id != "") Add(found, Path.Combine(sa, "common", dirMatch.Groups[1].Value), "Steam", "steam://rungameid/" + id); } catch { } } }
            } catch { }
            foreach (string p in new[] { @"D:\Games\ReturnToMoria", @"C:\Games\ReturnToMoria", @"C:\Program Files\Epic Games\ReturnToMoria", @"D:\Epic Games\ReturnToMoria", @"E:\Epic Games\ReturnToMoria" }) Add(found, p, "Ručně", null);
            return found;
        }

        /// <summary>
        /// Runs Detect again to find a URI for this root. Without one, it prefers Moria.exe in the
        /// root, started with the root as working directory, over the shipping exe, and throws if
        /// neither exists.
        /// </summary>
        public static string Launch(string root) {
            GameInstall inst = Detect().FirstOrDefault(x => String.Equals(x.Root, (root ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            if (inst != null && inst.Uri != null) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(inst.Uri) { UseShellExecute = true }); return "Spouštím hru přes " + inst.Kind + "…"; }
            string exe = Path.Combine(root ?? "", @"Moria\Binaries\Win64\Moria-Win64-Shipping.exe"), legacy = Path.Combine(root ?? "", "Moria.exe");
            if (File.Exists(legacy)) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(legacy) { UseShellExecute = true, WorkingDirectory = root }); return "Spouštím Moria.exe…"; }
            if (File.Exists(exe)) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true }); return "Spouštím hru…"; }
            throw new Exception("Nenašel jsem spustitelný soubor hry – spusť ji ručně přes Epic/Steam.");
        }
    }
}
