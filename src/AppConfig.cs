/*
 * Keeps the game folder and backup folder settings in config.json inside the state folder. Load
 * reads the file, Save writes it back atomically, and EffectiveBackupDir chooses the backup folder
 * actually used.
 */
namespace MoriaModLauncher {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Konfigurace aplikace (gameDir, backupDir).
    /// </summary>
    public class AppConfig {
        public string GameDir = "";
        public string BackupDir = "";
        public string StateDir;

        private string ConfigPath { get { return Path.Combine(StateDir, "config.json"); } }

        /// <summary>
        /// The state folder is created first so a later Save has somewhere to write. A missing or
        /// unreadable file, or bad JSON, silently leaves GameDir and BackupDir empty.
        /// </summary>
        public static AppConfig Load(string stateDir) {
            AppConfig c = new AppConfig { StateDir = stateDir };
            Directory.CreateDirectory(stateDir);
            try {
                if (File.Exists(c.ConfigPath)) {
                    Dictionary<string, object> d = Json.Parse(File.ReadAllText(c.ConfigPath, Encoding.UTF8));
                    c.GameDir = Json.Str(d, "gameDir");
                    c.BackupDir = Json.Str(d, "backupDir");
                }
            } catch { }
            return c;
        }

        public void Save() {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["gameDir"] = GameDir;
            d["backupDir"] = BackupDir;
            Util.WriteAtomic(ConfigPath, Json.Write(d));
        }

        /// <summary>
        /// A non-blank user setting wins. Otherwise it uses a launcher folder on the fixed backup
        /// drive if that drive folder exists, and falls back to a folder under the user's
        /// Documents.
        /// </summary>
        public string EffectiveBackupDir() {
            if (!String.IsNullOrWhiteSpace(BackupDir)) return BackupDir;
            try { if (Directory.Exists(@"F:\Backup")) return @"F:\Backup\Moria\launcher"; } catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "H-Launcher_Zalohy");
        }
    }
}
