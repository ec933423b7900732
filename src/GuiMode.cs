/*
 * Parses the switches the window mode understands and starts the WPF application. Before opening
 * the main window, it merges a dark theme loaded from an embedded XAML resource. If startup
 * throws, it shows an error box and returns 3.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using WPFMessageBox = System.Windows.MessageBox;

namespace MoriaModLauncher
{
    class GuiOptions
    {
        public string Game, ApiBase, StateDir, BackupDir, ScreenshotTo, Demo;
        public static GuiOptions Parse(string[] a)
        {
            var o = new GuiOptions();
            for (int i = 0; i < a.Length; i++)
            {
                // Unlike the console parser, a missing value yields null without advancing, and
                // unknown switches are skipped silently.
                Func<string> next = delegate { return i + 1 < a.Length ? a[++i] : null; };
                switch (a[i].ToLowerInvariant())
                {
                    case "--game": o.Game = next(); break;
                    // A disallowed API base is dropped without any message, leaving ApiBase null.
                    case "--api-base": { var v = next(); if (SyncEngine.ApiBaseAllowed(v)) o.ApiBase = v; break; }
                    case "--state-dir": o.StateDir = next(); break;
                    case "--backup-dir": o.BackupDir = next(); break;
                    case "--screenshot-to": o.ScreenshotTo = next(); break;
                    // --demo with no following value defaults to outdated.
                    case "--demo": o.Demo = next() ?? "outdated"; break;
                    case "--key-file":
                    case "--server": next(); break;  // zastaralé, adresa je natvrdo, klíč vestavěný
                }
            }
            return o;
        }
    }

    static class Gui
    {
        public static Stream Res(string name)
        {
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // A missing resource becomes an exception naming it, instead of a null stream.
            if (s == null) throw new InvalidOperationException("Chybí vložený zdroj " + name);
            return s;
        }
        /// <summary>
        /// Kept out of Program.Main, so the command line starts where WPF is missing (Mono).
        /// </summary>
        public static void ShowInfo(string message)
        {
            // Any failure while showing the box is swallowed.
            try { WPFMessageBox.Show(message, "H-Launcher", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch { }
        }
        public static int Run(GuiOptions o)
        {
            // Closing the main window ends app.Run, and its result becomes Run's return value.
            var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            try
            {
                using (var s = Res("HPortal-Dark.xaml"))
                    app.Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Load(s));
                var win = new MainWin(o);
                return app.Run(win.Window);
            }
            catch (Exception ex)
            {
                WPFMessageBox.Show("H-Launcher se nepodařilo spustit:\n" + ex.Message, "H-Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                return 3;
            }
        }
    }

    /// <summary>
    /// Wraps a raw window handle as a WinForms IWin32Window.
    /// </summary>
    class Wnd : IWin32Window
    {
        public IntPtr Handle { get; set; }
    }
}
