/*
 * Builds and drives the launcher's main window. It loads the layout from an embedded XAML
 * resource, looks up the named controls, and wires their events to handlers that pick the game
 * folder, check or synchronize the mod set against a remote manifest, uninstall it, or start the
 * game. Check, sync and uninstall run the SyncEngine on a background thread and send every log
 * line, progress tick and final UI update back through the window's Dispatcher with BeginInvoke.
 * While the busy flag is set, another operation cannot start. Init runs once after the first
 * render. A demo option fills the window with sample content instead of doing real work, and a
 * screenshot option renders the window to a PNG and then shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Input;

namespace MoriaModLauncher
{
    /// <summary>
    /// Not a Window subclass: it wraps a Window loaded at runtime and keeps readonly references to
    /// that window's named elements, which the constructor fills in.
    /// </summary>
    class MainWin
    {
        public readonly Window Window;
        private readonly GuiOptions opt;
        private readonly AppConfig cfg;
        private readonly Border rootBorder, badge;
        private readonly TextBlock txtServer, txtLocal, txtDetail, txtFile, txtPct, badgeText;
        private readonly TextBox txtGame;
        private readonly Button btnDetect, btnBrowse, btnSync, btnCheck, btnPlay, btnBackups, btnRemove,
                                btnConfirmRemove, btnCancelRemove, btnMin, btnMax, btnClose;
        private readonly Grid confirmLayer;
        private readonly ProgressBar bar;
        private readonly RichTextBox logBox;
        /// <summary>
        /// Written on the UI thread by SetBusy and read by the Closing handler and the entry
        /// guards. While it is true, RunWork, AskUninstall and RunUninstall return at once.
        /// </summary>
        private volatile bool busy;
        /// <summary>
        /// demo switches off all real work and saving. shotPending makes the next finished
        /// operation schedule a capture. justRemoved lets UpdateLocal show the removed badge
        /// instead of the unknown one until a plan arrives.
        /// </summary>
        private bool demo, shotPending, justRemoved;
        /// <summary>
        /// Daily log file under the state directory. It stays null if setting it up threw, and Log
        /// then writes only to the on-screen box.
        /// </summary>
        private string logFile;
        /// <summary>
        /// Makes sure Init runs only on the first ContentRendered.
        /// </summary>
        private bool inited;
        /// <summary>
        /// Read once at construction. When it is null or empty, checks and syncs are refused and
        /// uninstall skips fetching the manifest.
        /// </summary>
        private readonly string token = EmbeddedKey.Get();

        /// <summary>
        /// Parses a hex color string with WPF's ColorConverter and freezes the brush so it is
        /// immutable and can be shared between elements. An unparsable string throws.
        /// </summary>
        static SolidColorBrush Br(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
        static readonly Brush Muted = Br("#6B7280"), Secondary = Br("#A0A0A0"), Green = Br("#22C55E"),
                              Amber = Br("#F59E0B"), Red = Br("#EF4444");

        /// <summary>
        /// Fails fast and names the missing element, so a renamed XAML control breaks construction
        /// instead of causing a null reference later. The cast throws if the element has another
        /// type.
        /// </summary>
        private T F<T>(string name) where T : class
        {
            T el = (T)Window.FindName(name);
            if (el == null) throw new InvalidOperationException("XAML: chybí " + name);
            return el;
        }

        /// <summary>
        /// Wires everything but never touches the game folder or the network; real work waits for
        /// Init on the first render.
        /// </summary>
        public MainWin(GuiOptions o)
        {
            opt = o;
            // An explicit state directory from the options takes precedence over the default one.
            cfg = AppConfig.Load(o.StateDir ?? Program.DefaultStateDir);
            // Log-file setup is best effort: any failure leaves logFile null, and the window still
            // opens.
            try
            {
                string ld = Path.Combine(cfg.StateDir, "logs");
                Directory.CreateDirectory(ld);
                // The file name carries only the day, so all sessions on the same day append to
                // one file.
                logFile = Path.Combine(ld, "launcher_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            } catch { }

            // A missing layout resource is not caught here, because every later lookup depends on
            // it.
            using (Stream s = Gui.Res("MainWindow.xaml"))
                Window = (Window)XamlReader.Load(s);
            rootBorder = F<Border>("RootBorder");
            badge = F<Border>("Badge");
            txtServer = F<TextBlock>("TxtServer"); txtLocal = F<TextBlock>("TxtLocal"); txtDetail = F<TextBlock>("TxtDetail");
            txtFile = F<TextBlock>("TxtFile"); txtPct = F<TextBlock>("TxtPct");
            badgeText = F<TextBlock>("BadgeText");
            txtGame = F<TextBox>("TxtGame");
            btnDetect = F<Button>("BtnDetect"); btnBrowse = F<Button>("BtnBrowse"); btnSync = F<Button>("BtnSync");
            btnCheck = F<Button>("BtnCheck"); btnPlay = F<Button>("BtnPlay"); btnBackups = F<Button>("BtnBackups");
            btnRemove = F<Button>("BtnRemove"); btnConfirmRemove = F<Button>("BtnConfirmRemove"); btnCancelRemove = F<Button>("BtnCancelRemove");
            confirmLayer = F<Grid>("ConfirmLayer");
            btnMin = F<Button>("BtnMin"); btnMax = F<Button>("BtnMax"); btnClose = F<Button>("BtnClose");
            bar = F<ProgressBar>("Bar");
            logBox = F<RichTextBox>("LogBox");

            F<TextBlock>("TxtVersion").Text = "verze " + Consts.Version;

            // The icons are cosmetic, so any failure is swallowed and the window opens without
            // them.
            try
            {
                using (Stream s = Gui.Res("h-launcher.ico"))
                    Window.Icon = BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                BitmapImage bi = new BitmapImage();
                // With OnLoad caching the stream is read fully during EndInit, so it can be
                // disposed right after and the image frozen.
                using (Stream s = Gui.Res("h-launcher-icon.png"))
                { bi.BeginInit(); bi.StreamSource = s; bi.CacheOption = BitmapCacheOption.OnLoad; bi.EndInit(); }
                bi.Freeze();
                F<Image>("TitleIcon").Source = bi;
            }
            catch { }

            btnMin.Click += delegate { Window.WindowState = WindowState.Minimized; };
            btnMax.Click += delegate { Window.WindowState = Window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; };
            btnClose.Click += delegate { Window.Close(); };
            // When maximized, the root border is padded by the system resize-border thickness plus
            // two and the max button gets the other icon character; otherwise the margin goes back
            // to zero.
            Window.StateChanged += delegate { bool mx = Window.WindowState == WindowState.Maximized;
                btnMax.Content = mx ? "\uE923" : "\uE922";
                rootBorder.Margin = mx ? new Thickness(SystemParameters.WindowResizeBorderThickness.Left + 2) : new Thickness(0); };
            // Closing while an operation runs asks the user first, and any answer but Yes cancels
            // the close. The worker threads are background threads, so closing anyway ends them
            // with the process.
            Window.Closing += delegate (object s, System.ComponentModel.CancelEventArgs e)
            {
                if (busy && MessageBox.Show(Window, "Synchronizace ještě běží. Opravdu zavřít?", "H-Launcher",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    e.Cancel = true;
            };

            // A click runs detection in verbose mode, so saving the found folder is logged.
            btnDetect.Click += delegate { DetectGame(true); };
            btnBrowse.Click += delegate { BrowseGame(); };
            // Check and sync share RunWork; the flag decides whether the plan is executed or only
            // shown.
            btnCheck.Click += delegate { RunWork(false); };
            btnSync.Click += delegate { RunWork(true); };
            btnPlay.Click += delegate { Play(); };
            btnBackups.Click += delegate
            {
                // The options' backup folder overrides the configured one. The folder is created
                // first so the explorer has something to open, and the path is quoted in case it
                // contains spaces.
                try { string d = opt.BackupDir ?? cfg.EffectiveBackupDir(); Directory.CreateDirectory(d);
                      System.Diagnostics.Process.Start("explorer.exe", "\"" + d + "\""); }
                catch (Exception ex) { Log(ex.Message, LogLevel.Error); }
            };
            btnRemove.Click += delegate { AskUninstall(); };
            btnCancelRemove.Click += delegate { confirmLayer.Visibility = Visibility.Collapsed; };
            // The overlay is hidden before the work starts. It is shown only by AskUninstall or by
            // the confirm demo.
            btnConfirmRemove.Click += delegate { confirmLayer.Visibility = Visibility.Collapsed; RunUninstall(); };
            // Leaving the path box saves it quietly. An empty box logs nothing, but an invalid
            // non-empty path still logs an error.
            txtGame.LostFocus += delegate { SaveGameDir(false); };

            // Screenshot mode puts the window far off screen and out of the taskbar, so it renders
            // without being seen.
            if (o.ScreenshotTo != null)
            {
                Window.WindowStartupLocation = WindowStartupLocation.Manual;
                Window.Left = -4000; Window.Top = 40;
                Window.ShowInTaskbar = false;
                shotPending = true;
            }
            // ContentRendered can fire more than once. The inited flag limits Init to the first
            // time, when the window is already on screen.
            Window.ContentRendered += delegate { if (inited) return; inited = true; Init(); };
        }

        // -------------------------------------------------------- Hlavička stavu

        private void SetBadge(string kind)
        {
            // Maps a state key to a label, a text brush, and background and border colors; any
            // other key, including unknown, falls to the default. The two color brushes are built
            // anew on each call through Br.
            string text; Brush fg; string bg; string border;
            switch (kind)
            {
                case "current": text = "AKTUÁLNÍ"; fg = Green; bg = "#2022C55E"; border = "#5522C55E"; break;
                case "outdated": text = "K AKTUALIZACI"; fg = Amber; bg = "#20F59E0B"; border = "#55F59E0B"; break;
                case "error": text = "CHYBA"; fg = Red; bg = "#20EF4444"; border = "#55EF4444"; break;
                case "removed": text = "BEZ MODŮ"; fg = Secondary; bg = "#20A0A0A0"; border = "#553F3F3F"; break;
                default: text = "NEZJIŠTĚNO"; fg = Secondary; bg = "#20A0A0A0"; border = "#553F3F3F"; break;
            }
            badgeText.Text = text;
            badgeText.Foreground = fg;
            badge.Background = Br(bg);
            badge.BorderBrush = Br(border);
        }

        /// <summary>
        /// Refreshes the local-version line and the badge. A null plan means no comparison is
        /// known, so only justRemoved decides between the removed and unknown states. A real plan
        /// clears justRemoved.
        /// </summary>
        private void UpdateLocal(SyncPlan plan)
        {
            string v = "";
            // The path is normalized as in SaveGameDir (trimmed, quotes and trailing backslash
            // removed) before the per-game state is read. Any failure leaves v empty, which shows
            // the nothing-installed text.
            try { if (Game.IsMoriaRoot(txtGame.Text.Trim().Trim('"'))) v = InstalledState.Load(cfg.StateDir, txtGame.Text.Trim().Trim('"').TrimEnd('\\')).ModSetVersion; } catch { }
            txtLocal.Text = "Tvoje instalace: " + (v == "" ? "launcher zatím nic neinstaloval" : "verze " + v);
            if (plan == null)
            {
                if (justRemoved) { SetBadge("removed"); txtDetail.Text = "Hra je bez naší sady modů. Synchronizovat je znovu nainstaluje."; return; }
                SetBadge("unknown"); txtDetail.Text = ""; return;
            }
            justRemoved = false;
            // Zero changes means the local files already match the manifest.
            if (plan.Changes == 0)
            { SetBadge("current"); txtDetail.Text = "Tvoje sada modů se shoduje s publikovanou sadou na GitHubu."; return; }
            // Removals and restores both count as items to take away. For example, 1 Remove and 2
            // Restore items give del = 3, and the detail line gains the removal count 3.
            int del = plan.Of(PlanItem.Kind.Remove).Count() + plan.Of(PlanItem.Kind.Restore).Count();
            SetBadge("outdated");
            txtDetail.Text = "Ke stažení: " + plan.Of(PlanItem.Kind.Download).Count() + " souborů (" + Util.Size(plan.DownloadBytes) + ")"
                + (del > 0 ? ", k odebrání: " + del : "") + "  →  klikni na Synchronizovat.";
        }

        // ----------------------------------------------------------- Log

        private void Log(string m, LogLevel l)
        {
            // Must run on the UI thread because it touches the RichTextBox; worker threads reach
            // it through tlog. The level picks the text color, and Info or any other level uses
            // Secondary.
            Brush fg = l == LogLevel.Detail ? Muted : l == LogLevel.Error ? Red : l == LogLevel.Warn ? Amber : l == LogLevel.Ok ? Green : Secondary;
            string ts = DateTime.Now.ToString("HH:mm:ss");
            Paragraph p = new Paragraph();
            p.Inlines.Add(new Run(ts + "  ") { Foreground = Muted });
            p.Inlines.Add(new Run(m) { Foreground = fg });
            FlowDocument doc = logBox.Document;
            doc.Blocks.Add(p);
            while (doc.Blocks.Count > 3000) doc.Blocks.Remove(doc.Blocks.FirstBlock);
            logBox.ScrollToEnd();
            if (logFile != null)
                try { File.AppendAllText(logFile, ts + "  " + m + Environment.NewLine, System.Text.Encoding.UTF8); } catch { }
        }

        // ----------------------------------------------------------- Start

        private void Init()
        {
            // Demo mode skips everything else: no game lookup, no token check and no network. A
            // requested capture is scheduled straight away.
            if (opt.Demo != null) { demo = true; ApplyDemo(opt.Demo); if (shotPending) ScheduleShot(700); return; }

            Log("H-Launcher " + Consts.Version + "  |  zdroj modů: GitHub", LogLevel.Info);

            // Game folder precedence: the command-line option first, then the saved folder if it
            // still holds the game, then quiet automatic detection.
            if (opt.Game != null) txtGame.Text = opt.Game;
            else if (Game.IsMoriaRoot(cfg.GameDir)) txtGame.Text = cfg.GameDir;
            else DetectGame(false);

            if (string.IsNullOrEmpty(token))
                Log("Tento H-Launcher nemá vestavěný přístupový token (vývojové sestavení) – použij nové sestavení.", LogLevel.Error);

            UpdateLocal(null);
            // The automatic check runs only with a token and a valid game folder. Otherwise a
            // requested screenshot is scheduled here, because no worker will schedule it.
            if (!string.IsNullOrEmpty(token) && Game.IsMoriaRoot(txtGame.Text)) RunWork(false);
            else if (shotPending) ScheduleShot(700);
        }

        /// <summary>
        /// Uses the first install found, and with several it only lists the rest in the log. With
        /// none found, the text box is left unchanged.
        /// </summary>
        private void DetectGame(bool verbose)
        {
            List<GameInstall> found = Game.Detect();
            if (found.Count == 0)
            {
                Log("Hru se nepodařilo najít automaticky – vyber složku přes Procházet… (tu, ve které je podsložka „Moria“).", LogLevel.Warn);
                return;
            }
            GameInstall pick = found[0];
            if (found.Count > 1)
                Log("Nalezeno více instalací: " + string.Join(" | ", found.Select(x => x.ToString()))
                    + " – používám první, jinou vyber přes Procházet…", LogLevel.Warn);
            txtGame.Text = pick.Root;
            SaveGameDir(verbose);
            Log("Hra nalezena: " + pick, LogLevel.Ok);
        }

        private void BrowseGame()
        {
            // The WinForms folder dialog is owned by the WPF window: its native handle is passed
            // in a Wnd as the dialog owner.
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Vyber složku instalace Return to Moria (tu, ve které je podsložka „Moria“)";
                dlg.ShowNewFolderButton = false;
                // The dialog starts at the current folder only if that folder is already a valid
                // game root.
                if (Game.IsMoriaRoot(txtGame.Text)) dlg.SelectedPath = txtGame.Text;
                if (dlg.ShowDialog(new Wnd { Handle = new WindowInteropHelper(Window).Handle }) != System.Windows.Forms.DialogResult.OK) return;
                string p = dlg.SelectedPath.TrimEnd('\\');
                if (!Game.IsMoriaRoot(p) && Game.IsMoriaRoot(Path.GetDirectoryName(p)))
                    p = Path.GetDirectoryName(p); // uživatel ukázal Moria\ místo kořene instalace
                txtGame.Text = p;
                SaveGameDir(true);
            }
        }

        /// <summary>
        /// Normalizes the box text and checks that it is a game root, returning whether it is
        /// usable. Every action on the game calls this first, so an invalid path stops them.
        /// </summary>
        private bool SaveGameDir(bool verbose)
        {
            string p = txtGame.Text.Trim().Trim('"').TrimEnd('\\');
            // In demo mode the sample path is never checked or stored.
            if (demo) return true;
            if (!Game.IsMoriaRoot(p))
            {
                // Quiet callers still report a non-empty invalid path; only an empty box with
                // verbose off stays silent.
                if (verbose || p != "") Log("Ve složce „" + p + "“ není Return to Moria (chybí podsložka Moria\\Content\\Paks).", LogLevel.Error);
                return false;
            }
            // The config is written only when the folder actually changes. The header is then
            // refreshed with no plan, which resets the badge.
            if (cfg.GameDir != p) { cfg.GameDir = p; cfg.Save(); if (verbose) Log("Složka hry uložena: " + p, LogLevel.Ok); UpdateLocal(null); }
            return true;
        }

        private void Play()
        {
            if (!SaveGameDir(true)) return;
            if (Game.IsRunning()) { Log("Hra už běží.", LogLevel.Warn); return; }
            // The string returned by Launch is logged as info, and any exception becomes an error
            // line.
            try { Log(Game.Launch(txtGame.Text.Trim().Trim('"').TrimEnd('\\')), LogLevel.Info); }
            catch (Exception ex) { Log(ex.Message, LogLevel.Error); }
        }

        private void SetBusy(bool b)
        {
            // Runs only on the UI thread. It disables every input that could start another
            // operation or change the game path, and shows a wait cursor. The window buttons, the
            // backups button and the confirm overlay buttons stay enabled.
            busy = b;
            foreach (Control c in new Control[] { btnCheck, btnSync, btnPlay, btnDetect, btnBrowse, btnRemove, txtGame })
                c.IsEnabled = !b;
            Window.Cursor = b ? Cursors.Wait : null;
        }

        private void Progress(long done, long total, string file)
        {
            // The percent is capped at 100, and an unknown total counts as done; for example
            // 3,000,000 of 12,000,000 bytes gives 25. An empty file name is the reset state: the
            // percent text is cleared and the file line becomes a single space.
            int pct = total > 0 ? (int)Math.Min(100, done * 100 / total) : 100;
            bar.Value = pct;
            txtPct.Text = file == "" ? "" : pct + " %";
            txtFile.Text = file == "" ? " " : file + "   " + Util.Size(done) + " / " + Util.Size(total);
        }

        // -------------------------------------- Kontrola / Synchronizace

        private void RunWork(bool sync)
        {
            // Guards run in this order: busy or demo, game folder, token, then a running game for
            // a sync only. A plain check is allowed while the game runs.
            if (busy || demo) return;
            if (!SaveGameDir(true)) return;
            if (string.IsNullOrEmpty(token)) { Log("Chybí přístupový token (tento H-Launcher ho nemá vestavěný).", LogLevel.Error); return; }
            string game = txtGame.Text.Trim().Trim('"').TrimEnd('\\');
            if (sync && Game.IsRunning())
            {
                Log("Hra právě běží – zavři ji a klikni na Synchronizovat znovu. Nic jsem nezměnil.", LogLevel.Error);
                MessageBox.Show(Window, "Return to Moria právě běží. Zavři hru a zkus to znovu.", "Hra běží",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            SetBusy(true);
            Progress(0, 0, "");
            // Progress(0, 0, "") sets the bar to 100 because the total is zero, so the bar is put
            // back to zero right after.
            bar.Value = 0; txtPct.Text = "";

            Dispatcher disp = Window.Dispatcher;
            // Worker-side logger: it queues each message onto the UI thread without waiting, so
            // the worker never blocks on the UI.
            Action<string, LogLevel> tlog = (m, l) => disp.BeginInvoke(new Action(() => Log(m, l)));
            // A factory, so the engine is created on the worker thread. The engine's progress
            // callback is sent to the UI thread in the same way as tlog.
            Func<SyncEngine> make = () => new SyncEngine(token, game, cfg.StateDir, opt.BackupDir ?? cfg.EffectiveBackupDir(), opt.ApiBase)
            {
                Log = tlog,
                Progress = (d, t, f) => disp.BeginInvoke(new Action(() => Progress(d, t, f))),
            };
            new Thread(delegate ()
            {
                // Results for the final UI callback: plan stays null if fetching or planning
                // failed, ok is set only after every step succeeded, and stubMsg holds whatever
                // AfterSync returned.
                SyncPlan plan = null; string err = null; bool ok = false; string stubMsg = null;
                try
                {
                    SyncEngine eng = make();
                    Manifest man = eng.FetchManifest();
                    plan = eng.BuildPlan(man);
                    // A separate copy for the closure, because plan is reassigned after Execute
                    // and the queued ShowPlan must show the plan from before the sync.
                    SyncPlan pl = plan;
                    disp.BeginInvoke(new Action(() => ShowPlan(pl)));
                    // The plan is executed only for a sync with at least one change. Afterwards it
                    // is rebuilt from the same manifest to verify the result, and any change still
                    // left is reported as a warning.
                    if (sync && plan.Changes > 0)
                    {
                        tlog("Synchronizuji (" + plan.Of(PlanItem.Kind.Download).Count() + " souborů ke stažení, "
                             + Util.Size(plan.DownloadBytes) + ") …", LogLevel.Info);
                        eng.Execute(plan);
                        plan = eng.BuildPlan(man);
                        tlog(plan.Changes == 0 ? "HOTOVO – mody jsou ve verzi " + man.Version + "."
                                               : "Synchronizace doběhla, ale něco se stále liší – viz log.",
                             plan.Changes == 0 ? LogLevel.Ok : LogLevel.Warn);
                    }
                    else if (sync)
                    {
                        tlog("Vše je aktuální, není co stahovat.", LogLevel.Ok);
                    }
                    // AfterSync also runs for checks, with the sync flag. Its message is shown to
                    // the user only after a sync.
                    stubMsg = eng.AfterSync(man, sync);
                    ok = true;
                }
                catch (SyncException ex) { err = ex.Message; }
                catch (Exception ex) { err = "Neočekávaná chyba: " + ex.Message; }
                // Final UI step: errors are logged, and the latest plan (post-sync if the sync
                // finished) updates the header. An error then overrides the badge and the detail
                // text.
                disp.BeginInvoke(new Action(() =>
                {
                    if (err != null)
                    {
                        Log("CHYBA: " + err, LogLevel.Error);
                        if (sync) Log("Soubory, které už byly ověřené a nainstalované, zůstávají; zbytek se doinstaluje při další synchronizaci.", LogLevel.Info);
                    }
                    if (plan != null) UpdateLocal(plan);
                    if (err != null) { SetBadge("error"); txtDetail.Text = err; }
                    // The bar is forced to full only for a finished sync; after a check it is left
                    // as it is.
                    if (ok && sync) { bar.Value = 100; txtPct.Text = "100 %"; }
                    txtFile.Text = " ";
                    // SetBusy(false) runs before the message box, so the inputs are already
                    // enabled when it appears.
                    SetBusy(false);
                    if (stubMsg != null && sync)
                        MessageBox.Show(Window, stubMsg, "Úvodní videa – ověř soubory hry", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // In screenshot mode the capture waits 500 ms after the result is on screen.
                    if (shotPending) ScheduleShot(500);
                }));
            }) { IsBackground = true }.Start();
        }

        // --------------------------------------------------- Odebrání

        private void AskUninstall()
        {
            // Only prepares and shows the confirmation overlay. Nothing is removed until the
            // confirm button calls RunUninstall, which repeats these checks.
            if (busy || demo) return;
            if (!SaveGameDir(true)) return;
            if (Game.IsRunning())
            {
                Log("Hra právě běží – zavři ji a klikni na Odebrat módy znovu. Nic jsem nezměnil.", LogLevel.Error);
                MessageBox.Show(Window, "Return to Moria právě běží. Zavři hru a zkus to znovu.", "Hra běží",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            string game = txtGame.Text.Trim().Trim('"').TrimEnd('\\');
            InstalledState st = InstalledState.Load(cfg.StateDir, game);
            // With no recorded files and no version there is nothing to remove: the header
            // switches to the removed state and no overlay appears.
            if (st.Files.Count == 0 && string.IsNullOrEmpty(st.ModSetVersion))
            {
                justRemoved = true;
                UpdateLocal(null);
                Log("Ve hře není nic, co by H-Launcher nainstaloval.", LogLevel.Info);
                return;
            }
            // The file count comes from the per-game installed state loaded just above.
            F<TextBlock>("ConfirmText").Text = "H-Launcher odebere vše, co sám nainstaloval – " + st.Files.Count
                + " souborů (UE4SS, Lua módy, paky, úvodní videa) – a vrátí původní soubory ze zálohy. Uložené pozice hry se nemění. "
                + "Tvoje nastavení módů se nejdřív zkopíruje do %APPDATA%\\H-Launcher\\removed_<čas>.";
            confirmLayer.Visibility = Visibility.Visible;
        }

        private void RunUninstall()
        {
            // Repeats the AskUninstall guards, since the state may have changed while the overlay
            // was open. A running game is reported only in the log here.
            if (busy || demo) return;
            if (!SaveGameDir(true)) return;
            if (Game.IsRunning())
            { Log("Hra právě běží – zavři ji a klikni na Odebrat módy znovu. Nic jsem nezměnil.", LogLevel.Error); return; }
            string game = txtGame.Text.Trim().Trim('"').TrimEnd('\\');
            SetBusy(true);
            Progress(0, 0, "");
            // As in RunWork, the reset call leaves the bar at 100, so it is set back to zero.
            bar.Value = 0; txtPct.Text = "";

            Dispatcher disp = Window.Dispatcher;
            Action<string, LogLevel> tlog = (m, l) => disp.BeginInvoke(new Action(() => Log(m, l)));
            // Unlike in RunWork, the engine is created here on the UI thread and gets only a log
            // callback, so no progress reaches the bar during uninstall.
            SyncEngine eng = new SyncEngine(token, game, cfg.StateDir, opt.BackupDir ?? cfg.EffectiveBackupDir(), opt.ApiBase) { Log = tlog };
            new Thread(delegate ()
            {
                string err = null;
                try
                {
                    Manifest man = null;
                    // The manifest is optional: without a token, or when the fetch throws, man
                    // stays null and Uninstall receives null.
                    if (!string.IsNullOrEmpty(token))
                        try { man = eng.FetchManifest(); } catch (Exception ex) { tlog("Manifest se nepodařilo stáhnout (" + ex.Message + ") – odebírám podle místního seznamu.", LogLevel.Warn); }
                    eng.Uninstall(man);
                }
                catch (SyncException ex) { err = ex.Message; }
                catch (Exception ex) { err = "Neočekávaná chyba: " + ex.Message; }
                disp.BeginInvoke(new Action(() =>
                {
                    // On success justRemoved makes the header show the removed state. On error the
                    // badge turns red but the detail text is left unchanged.
                    if (err == null) { justRemoved = true; UpdateLocal(null); }
                    else { Log("CHYBA: " + err, LogLevel.Error); SetBadge("error"); }
                    txtFile.Text = " ";
                    SetBusy(false);
                    if (shotPending) ScheduleShot(400);
                }));
            }) { IsBackground = true }.Start();
        }

        // --------------------------------------------------- Plán

        private void ShowPlan(SyncPlan p)
        {
            // Runs on the UI thread, queued by the worker. The server line counts all manifest
            // files and sums their sizes, while the log names only the components marked as
            // published.
            Manifest man = p.Manifest;
            IEnumerable<string> names = man.Components.Where(c => c.Published).Select(c => c.Name);
            txtServer.Text = "GitHub: sada modů verze " + man.Version + "  (" + man.Files.Count + " souborů, "
                             + Util.Size(man.Files.Sum(f => f.Size)) + ")";
            Log("GitHub – verze " + man.Version + ". Mody: " + string.Join(", ", names), LogLevel.Info);
            // One detail line per plan item; items of other kinds are not logged.
            foreach (PlanItem it in p.Items)
                switch (it.Action)
                {
                    case PlanItem.Kind.Download:
                        Log("  • ke stažení: " + it.Rel + " (" + Util.Size(it.File.Size) + ", " + it.Note + ")", LogLevel.Detail);
                        break;
                    case PlanItem.Kind.Remove:
                        Log("  • k odebrání: " + it.Rel + " (" + it.Note + ")", LogLevel.Detail);
                        break;
                    case PlanItem.Kind.Restore:
                        Log("  • k vrácení originálu: " + it.Rel, LogLevel.Detail);
                        break;
                    case PlanItem.Kind.LeaveModified:
                        Log("  • ponechám (ručně změněno): " + it.Rel, LogLevel.Detail);
                        break;
                }
            // The header is refreshed from this plan; after a sync, RunWork refreshes it again
            // with the rebuilt plan.
            UpdateLocal(p);
        }

        // -------------------------------------------------------- Demo

        private void ApplyDemo(string kind)
        {
            Window.Dispatcher.Invoke(new Action(delegate { }));
            txtGame.Text = "D:\\Games\\ReturnToMoria";
            txtServer.Text = "GitHub: sada modů verze 2026.12.05-1  (84 souborů, 61,3 MB)";
            Log("H-Launcher " + Consts.Version + "  |  zdroj modů: GitHub", LogLevel.Info);
            Log("Hra nalezena: D:\\Games\\ReturnToMoria  (Epic)", LogLevel.Ok);
            switch (kind)
            {
                case "current":
                    txtLocal.Text = "Tvoje instalace: verze 2026.12.05-1";
                    SetBadge("current");
                    txtDetail.Text = "Tvoje sada modů se shoduje s publikovanou sadou na GitHubu.";
                    Log("GitHub – verze 2026.12.05-1. Mody: UE4SS, PaletMod, HostPause, AutoStore, Enemy Health Bar, Mod Settings", LogLevel.Info);
                    Log("Vše je aktuální, není co stahovat.", LogLevel.Ok);
                    bar.Value = 100;
                    txtPct.Text = "100 %";
                    break;
                case "syncing":
                    txtLocal.Text = "Tvoje instalace: verze 2026.12.04-2";
                    SetBadge("outdated");
                    txtDetail.Text = "Ke stažení: 9 souborů (3,4 MB), k odebrání: 3  →  klikni na Synchronizovat.";
                    Log("GitHub – verze 2026.12.05-1. Mody: UE4SS, PaletMod, HostPause, AutoStore, Enemy Health Bar, Mod Settings", LogLevel.Info);
                    Log("  • ke stažení: Moria/Binaries/Win64/ue4ss/Mods/HostPause/Scripts/main.lua (21,4 kB, změněno)", LogLevel.Detail);
                    Log("  • k odebrání: Moria/Binaries/Win64/ue4ss/Mods/AutoStore/enabled.txt (už není v sadě modů)", LogLevel.Detail);
                    Log("Synchronizuji (9 souborů ke stažení, 3,4 MB) …", LogLevel.Info);
                    Log("Ověřeno 9/9 souborů (SHA-256).", LogLevel.Ok);
                    Log("Záloha nahrazeného souboru: mods.txt → F:\\Backup\\Moria\\launcher", LogLevel.Warn);
                    bar.Value = 62;
                    txtPct.Text = "62 %";
                    txtFile.Text = "Moria/Binaries/Win64/ue4ss/Mods/AutoStore/Scripts/main.lua   1,3 MB / 3,4 MB";
                    break;
                case "error":
                    txtLocal.Text = "Tvoje instalace: verze 2026.12.04-2";
                    SetBadge("error");
                    txtDetail.Text = "GitHub neodpovídá nebo je přístupový token neplatný.";
                    Log("CHYBA: GitHub není dostupný (časový limit).", LogLevel.Error);
                    break;
                case "removed":
                    justRemoved = true;
                    txtLocal.Text = "Tvoje instalace: launcher zatím nic neinstaloval";
                    SetBadge("removed");
                    txtDetail.Text = "Hra je bez naší sady modů. Synchronizovat je znovu nainstaluje.";
                    Log("Odebráno 74 souborů, vráceno 10 původních (videa).", LogLevel.Warn);
                    Log("Tvoje nastavení módů je v %APPDATA%\\H-Launcher\\removed_20261205_120000. Při příští synchronizaci se samo nevrátí.", LogLevel.Info);
                    Log("HOTOVO – módy jsou odebrány, hra je bez naší sady. Uložené pozice jsem nesahel.", LogLevel.Ok);
                    break;
                // Shows the uninstall overlay directly, as AskUninstall would, with a fixed file
                // count.
                case "confirm":
                    txtLocal.Text = "Tvoje instalace: verze 2026.12.05-1";
                    SetBadge("current");
                    txtDetail.Text = "Tvoje sada modů se shoduje s publikovanou sadou na GitHubu.";
                    Log("GitHub – verze 2026.12.05-1. Mody: UE4SS, PaletMod, HostPause, AutoStore, Enemy Health Bar, Mod Settings", LogLevel.Info);
                    Log("Vše je aktuální, není co stahovat.", LogLevel.Ok);
                    F<TextBlock>("ConfirmText").Text = "H-Launcher odebere vše, co sám nainstaloval – 77 souborů (UE4SS, Lua módy, paky, úvodní videa) – a vrátí původní soubory ze zálohy. Uložené pozice hry se nemění. Tvoje nastavení módů se nejdřív zkopíruje do %APPDATA%\\H-Launcher\\removed_<čas>.";
                    confirmLayer.Visibility = Visibility.Visible;
                    break;
                default:
                    txtLocal.Text = "Tvoje instalace: verze 2026.12.04-2";
                    SetBadge("outdated");
                    txtDetail.Text = "Ke stažení: 9 souborů (3,4 MB), k odebrání: 3  →  klikni na Synchronizovat.";
                    Log("GitHub – verze 2026.12.05-1. Mody: UE4SS, PaletMod, HostPause, AutoStore, Enemy Health Bar, Mod Settings", LogLevel.Info);
                    Log("  • ke stažení: Moria/Binaries/Win64/ue4ss/Mods/HostPause/Scripts/main.lua (21,4 kB, změněno)", LogLevel.Detail);
                    Log("  • ke stažení: Moria/Binaries/Win64/ue4ss/Mods/AutoStore/Scripts/main.lua (48,0 kB, změněno)", LogLevel.Detail);
                    Log("  • k odebrání: Moria/Binaries/Win64/ue4ss/Mods/AutoStore/enabled.txt (už není v sadě modů)", LogLevel.Detail);
                    Log("Hra neběží, můžeš synchronizovat.", LogLevel.Ok);
                    break;
            }
        }

        // --------------------------------------------------- Snímek okna

        private void ScheduleShot(int ms)
        {
            // One-shot timer on the UI dispatcher: it stops itself on the first tick, so each call
            // leads to exactly one Capture.
            DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += delegate { t.Stop(); Capture(); };
            t.Start();
        }

        private void Capture()
        {
            try
            {
                // Cleared first, so no completion handler schedules another capture.
                shotPending = false;
                FrameworkElement root = (FrameworkElement)Window.Content;
                // Forces a layout pass so that ActualWidth and ActualHeight are current before
                // rendering.
                root.UpdateLayout();
                PresentationSource ps = PresentationSource.FromVisual(Window);
                // scale is the device-pixel ratio, and factor raises the output to at least 1.5
                // pixels per unit. At scale 1.0, factor is 1.5 and dpi is 144, so an 800-unit-wide
                // root renders 1200 pixels wide; at scale 2.0, factor is 1.0 and dpi is 192.
                double scale = ps != null && ps.CompositionTarget != null ? ps.CompositionTarget.TransformToDevice.M11 : 1.0;
                double factor = Math.Max(1.0, 1.5 / scale);
                double dpi = 96.0 * scale * factor;
                int w = (int)Math.Ceiling(root.ActualWidth * scale * factor);
                int h = (int)Math.Ceiling(root.ActualHeight * scale * factor);
                // RenderTargetBitmap supports only the Pbgra32 pixel format.
                RenderTargetBitmap rt = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
                rt.Render(root);
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rt));
                // The target folder is created first, so a path in a folder that does not exist
                // yet still works.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(opt.ScreenshotTo)));
                using (FileStream fs = File.Create(opt.ScreenshotTo)) enc.Save(fs);
            }
            catch (Exception ex)
            {
                // On any failure the exception text is written to a side file next to the target
                // path.
                try { File.WriteAllText(opt.ScreenshotTo + ".err.txt", ex.ToString()); } catch { }
            }
            // Screenshot mode ends the application after one capture, whether it succeeded or not.
            Application.Current.Shutdown();
        }
    }
}
