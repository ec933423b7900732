/*
 * Parses command-line switches and runs a SyncEngine to check, sync or uninstall mods. It writes
 * Czech text to the console and returns an exit code. Run collects flags first, then loads
 * AppConfig and resolves the game folder. Engines come from a factory that shares the embedded
 * token, the folders and a progress counter. Check and sync both fetch the manifest, build a plan
 * and print it through PrintPlan before choosing what to do.
 */
using System;
using System.IO;
using System.Linq;

namespace MoriaModLauncher
{
    static class Cli
    {
        static void Usage()
        {
            Console.WriteLine(
"H-Launcher " + Consts.Version + @"
Bez parametrů se otevře okno. Mody se stahují ze soukromého GitHub repozitáře (vestavěný token jen pro čtení).
Příkazová řádka:
  --check                 jen zjistit stav (nic nemění)
  --sync                  synchronizovat mody z GitHubu
  --launch                po synchronizaci spustit hru
  --game <složka>         složka hry (jinak z konfigurace / autodetekce)
  --state-dir <složka>    kde je konfigurace a seznam instalovaných souborů (výchozí %APPDATA%\H-Launcher)
  --backup-dir <složka>   kam zálohovat nahrazené soubory
  --uninstall             odebrat vše, co launcher nainstaloval, a vrátit původní soubory
  --dry-run               jen vypsat, co by se udělalo
  --no-self-update        nepřepínat se na novější H-Launcher (výchozí: při startu se sám aktualizuje)
  (--host / --no-host / --key-file <soubor> / --server <url> se přijímají kvůli starším skriptům, ale nic nedělají)
Návratové kódy: 0 OK, 1 (--check) jsou změny, 2 hra běží, 3 chyba, 4 GitHub nedostupný, 5 token neplatný/vypršel nebo chybí hra");
        }
        public static int Run(string[] a)
        {
            Program.AttachParentConsole();
            // Any failure setting UTF-8 output is ignored, so Run carries on with the default
            // encoding.
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
            Console.WriteLine();
            string game = null, stateDir = Program.DefaultStateDir, backupDir = null, apiBase = null;
            bool check = false, sync = false, uninstall = false, launch = false, dry = false;
            for (int i = 0; i < a.Length; i++)
            {
                // The delegate captures the loop variable i itself, so each call also moves the
                // loop past the value it consumed. For example, with [--game, D:\x, --sync] it
                // returns D:\x and the loop resumes at --sync. A switch at the end with no value
                // throws ArgumentException, and parsing is outside Run's try.
                Func<string> next = delegate
                {
                    if (i + 1 >= a.Length) throw new ArgumentException("Chybí hodnota u " + a[i]);
                    return a[++i];
                };
                // Switches match case-insensitively, and a later repeat of a value switch
                // overwrites the earlier value.
                switch (a[i].ToLowerInvariant())
                {
                    case "--check": check = true; break;
                    case "--sync": sync = true; break;
                    case "--uninstall": uninstall = true; break;
                    case "--launch": launch = true; break;
                    case "--dry-run": dry = true; break;
                    case "--demo":
                    case "--screenshot-to":  // testovací parametry řeší okno, tady jen potichu projdou
                        next(); break;
                    case "--game": game = next(); break;
                    case "--server":
                    case "--key-file": next(); break;   // adresa je natvrdo, klíč je vestavěný
                    case "--api-base":
                        apiBase = next();
                        if (!SyncEngine.ApiBaseAllowed(apiBase))
                        {
                            Console.WriteLine("--api-base je povolen jen pro http(s)://127.0.0.1 nebo localhost (testy).");
                            return 5;
                        }
                        break;
                    case "--state-dir": stateDir = next(); break;
                    case "--backup-dir": backupDir = next(); break;
                    case "--host":
                    case "--no-host":
                    case "--updated":
                    case "--gui":
                    // These take no value and are accepted without effect, so they never reach the
                    // usage branch.
                    case "--no-self-update": break;
                    default:
                        Usage();
                        // Any unknown switch stops parsing. The test uses the raw argument, so
                        // only the exact spellings --help and /? exit with 0, and every other
                        // unknown switch exits with 5.
                        return a[i] == "--help" || a[i] == "/?" ? 0 : 5;
                }
            }
            // --launch or --dry-run alone selects no action, so they also end in usage and exit
            // code 5.
            if (!check && !sync && !uninstall) { Usage(); return 5; }

            var cfg = AppConfig.Load(stateDir ?? Program.DefaultStateDir);
            // The game folder is taken from --game first. Failing that, the configured folder is
            // used if it still looks like a Moria root, and then the first detected install. It is
            // null when none is found.
            game = game ?? (Game.IsMoriaRoot(cfg.GameDir) ? cfg.GameDir : Game.Detect().FirstOrDefault()?.Root);
            if (string.IsNullOrEmpty(game) || !Directory.Exists(game))
            {
                Console.WriteLine("Složka hry nenalezena – použij --game.");
                return 5;
            }
            string token = EmbeddedKey.Get();
            int lastPct = -1;
            // Each call builds a fresh engine with the same token, folders and callbacks. When
            // --backup-dir is absent, the backup folder falls back to the config's effective one.
            Func<SyncEngine> engine = () => new SyncEngine(token, game, cfg.StateDir, backupDir ?? cfg.EffectiveBackupDir(), apiBase)
            {
                DryRun = dry,
                Log = (m, l) => Console.WriteLine(m),
                Progress = (d, t, f) =>
                {
                    // With no known total (t = 0), progress counts as 100 %.
                    int p = t > 0 ? (int)(d * 100 / t) : 100;
                    // A line is printed only when the tens bucket changes. Since -1 / 10 is 0 in
                    // C#, values from 0 to 9 % print nothing, and the first line is 10 %. After
                    // that come 20 %, 30 % and so on.
                    if (p / 10 != lastPct / 10) { lastPct = p; Console.WriteLine("  … " + p + " %"); }
                }
            };
            Console.WriteLine("H-Launcher " + Consts.Version + "   hra: " + game);
            try
            {
                if (uninstall)
                {
                    // Unless this is a dry run, a running game blocks uninstall with exit code 2
                    // before any engine exists.
                    if (Game.IsRunning() && !dry) { Console.WriteLine("Hra právě běží – zavři ji a spusť odebrání znovu. Nic jsem nezměnil."); return 2; }
                    var ue = engine();
                    Manifest um = null;
                    // The manifest is optional here. With no token it is never requested, and a
                    // fetch failure is reported while Uninstall still runs with um null.
                    if (!string.IsNullOrEmpty(token)) try { um = ue.FetchManifest(); } catch (Exception x) { Console.WriteLine("Manifest se nepodařilo stáhnout (" + x.Message + ") – odebírám podle místního seznamu."); }
                    var r = ue.Uninstall(um);
                    if (dry) Console.WriteLine("Zkouška hotová – nic se nezměnilo. (souborů ve stavu: " + r.Tracked + ", smazat: " + r.Removed + ", vrátit: " + r.Restored + ", nastavení: " + r.ConfigBacked + ")");
                    else Console.WriteLine("HOTOVO – odebráno " + r.Removed + ", vráceno původních " + r.Restored + ", nastavení zálohováno " + r.ConfigBacked + ".");
                    return 0;
                }
                var e = engine();
                // Fetch and plan errors fall to the catches below: a SyncException returns its own
                // Code, and anything else returns 3.
                var m = e.FetchManifest();
                var plan = e.BuildPlan(m);
                PrintPlan(plan, e.LocalVersion());
                // --check returns before the running-game test and before any change; old leftovers
                // are only reported. Exit 1 means changes are pending.
                if (check) { e.AfterSync(m, false); return plan.Changes != 0 ? 1 : 0; }
                // Only a real sync is blocked by a running game; a dry run still walks the plan.
                if (Game.IsRunning() && !dry) { Console.WriteLine("Hra právě běží – zavři ji a spusť synchronizaci znovu. Nic jsem nezměnil."); return 2; }
                if (plan.Changes == 0) Console.WriteLine("Vše je aktuální.");
                else { e.Execute(plan); Console.WriteLine(dry ? "Zkouška hotová – nic se nezměnilo." : "HOTOVO – mody jsou ve verzi " + m.Version + "."); }
                // AfterSync runs even when nothing changed. Its flag is false on dry runs, and a
                // non-null result is printed as a separate warning.
                string w = e.AfterSync(m, !dry);
                if (w != null) Console.WriteLine(Environment.NewLine + w);
                if (launch && !dry) Console.WriteLine(Game.Launch(game));
                return 0;
            }
            catch (SyncException ex) { Console.WriteLine("CHYBA: " + ex.Message); return ex.Code; }
            catch (Exception ex) { Console.WriteLine("CHYBA: " + ex.Message); return 3; }
        }

        public static void PrintPlan(SyncPlan p, string localVer)
        {
            Console.WriteLine("GitHub: verze " + p.Manifest.Version + ", lokálně: " + (string.IsNullOrEmpty(localVer) ? "(zatím nic)" : localVer));
            // Remove and Restore items are summed into one count, and DownloadBytes is formatted
            // through Util.Size.
            Console.WriteLine(string.Format("Aktuální: {0}  stáhnout: {1} ({2})  odebrat/vrátit: {3}  nastavení ponecháno: {4}",
                p.Of(PlanItem.Kind.UpToDate).Count(), p.Of(PlanItem.Kind.Download).Count(), Util.Size(p.DownloadBytes),
                p.Of(PlanItem.Kind.Remove).Count() + p.Of(PlanItem.Kind.Restore).Count(), p.Of(PlanItem.Kind.KeepLocal).Count()));
        }
    }
}
