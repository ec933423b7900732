/*
 * Picks command-line or windowed mode from the arguments, but first gives the launcher a chance to
 * replace itself with a newer build. Main cleans up leftovers when started with --updated. Unless
 * --no-self-update or --updated is present, it then calls SelfUpdate.TryAtStartup with a progress
 * callback: in CLI mode the callback prints to the parent console, otherwise it shows a small
 * always-on-top splash window. A relaunched update ends this process with exit code 0, and a
 * manual-update message is shown before startup continues. The arguments then go to Cli.Run or
 * Gui.Run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MoriaModLauncher
{
    static class Program
    {
        /// <summary>
        /// AttachConsole(-1) attaches to the parent process's console, so a windowed executable
        /// started from a terminal can still write its CLI output there.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        public static string ExeDir
        {
            get { return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); }
        }
        public static string DefaultStateDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "H-Launcher"); }
        }

        /// <summary>
        /// Any one of the listed switches, matched case-insensitively, selects CLI mode; other
        /// arguments, including --updated, leave the GUI path, and an empty array gives false.
        /// </summary>
        private static bool IsCli(string[] args)
        {
            return args.Any(x =>
            {
                string v = x.ToLowerInvariant();
                return v == "--check" || v == "--sync" || v == "--uninstall"
                    || v == "--help" || v == "/?" || v == "-h";
            });
        }

        private static bool HasFlag(string[] args, string flag)
        {
            return args.Any(x => string.Equals(x, flag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the argument after the first case-insensitive match, or null when the flag is
        /// absent or is the last argument; for example, a lone --api-base yields null.
        /// </summary>
        private static string FlagValue(string[] args, string flag)
        {
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        [STAThread]
        static int Main(string[] args)
        {
            // A process started with --updated is the replacement started by
            // SelfUpdate.LaunchReplacement, so it deletes the .old and .new executables beside
            // itself before doing anything else.
            if (HasFlag(args, "--updated")) SelfUpdate.CleanupOld(null);

            bool cli = IsCli(args);

            // --updated also suppresses the check, so the freshly swapped executable does not
            // start another update round.
            if (!HasFlag(args, "--no-self-update") && !HasFlag(args, "--updated"))
            {
                string apiBase = FlagValue(args, "--api-base");
                // The first status message creates the splash, and the closure captures it so the
                // finally block below can close it.
                Form splash = null;
                Action<string> status = delegate(string msg)
                {
                    try
                    {
                        if (cli)
                        {
                            // Each CLI message re-attaches to the parent console and sets UTF-8
                            // output so non-ASCII status text prints; the outer catch discards any
                            // error so a reporting failure cannot abort the update.
                            AttachParentConsole();
                            try { Console.OutputEncoding = Encoding.UTF8; } catch { }
                            Console.WriteLine(msg);
                        }
                        else
                        {
                            if (splash == null)
                            {
                                splash = new Form();
                                splash.Text = "H-Launcher";
                                splash.FormBorderStyle = FormBorderStyle.FixedDialog;
                                splash.ControlBox = false;
                                splash.StartPosition = FormStartPosition.CenterScreen;
                                splash.ClientSize = new Size(420, 70);
                                splash.ShowInTaskbar = true;
                                splash.TopMost = true;
                                var lbl = new Label();
                                lbl.Text = msg;
                                lbl.Dock = DockStyle.Fill;
                                lbl.TextAlign = ContentAlignment.MiddleCenter;
                                lbl.Font = new Font("Segoe UI", 11F);
                                splash.Controls.Add(lbl);
                                splash.Show();
                            }
                            else
                            {
                                // Later messages reuse the label, which is the form's only
                                // control.
                                splash.Controls[0].Text = msg;
                            }
                            // DoEvents pumps the message loop so the splash paints while the
                            // update runs synchronously on this thread.
                            Application.DoEvents();
                        }
                    }
                    catch { }
                };

                SelfUpdateResult r;
                try
                {
                    r = SelfUpdate.TryAtStartup(args, EmbeddedKey.Get(), apiBase, status);
                }
                finally
                {
                    // Closing in finally removes the splash even if TryAtStartup throws, though
                    // that exception still propagates out of Main.
                    try { if (splash != null) { splash.Close(); splash.Dispose(); } } catch { }
                }

                // The replacement is already running with the same arguments, so this process
                // exits.
                if (r != null && r.Outcome == SelfUpdateResult.Kind.Relaunched) return 0;

                // A NeedManual result with a message is reported but does not stop startup;
                // Continue and null results fall through silently.
                if (r != null && r.Outcome == SelfUpdateResult.Kind.NeedManual
                    && !string.IsNullOrEmpty(r.Message))
                {
                    if (cli)
                    {
                        AttachParentConsole();
                        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
                        Console.WriteLine(r.Message);
                    }
                    else
                    {
                        Gui.ShowInfo(r.Message);
                    }
                }
            }

            if (cli) return Cli.Run(args);
            return Gui.Run(GuiOptions.Parse(args));
        }

        public static void AttachParentConsole()
        {
            try { AttachConsole(-1); }
            catch { }
        }
    }
}
