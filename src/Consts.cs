/*
 * Shared constants: the launcher version, identifiers for the remote mod source, a 512 MiB
 * per-file cap, and the patterns that manifest entries must match.
 */
namespace MoriaModLauncher {
    using System;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Globální konstanty a regulární výrazy pro Moria Mod Launcher.
    /// </summary>
    public static class Consts {
        public const string Version = "2.4.1";
        public const string ApiBase = "https://api.github.com";
        public const string Repo = "example-owner/sample-mods";
        public const string Prefix = "moria-mods";
        public const string Ref = "main";
        public const long MaxFile = 512L * 1024 * 1024;

        /// <summary>
        /// Only paths under four Moria folders pass, with forward slashes and segments made of
        /// letters, digits, underscore, dot, hyphen or space.
        /// </summary>
        public static readonly Regex PathRe = new Regex(@"^Moria/(Binaries/Win64|Content/Paks/~mods|Content/Paks/LogicMods|Content/Movies)(/[A-Za-z0-9_.\- ]+)+$");
        public static readonly Regex ShaRe = new Regex(@"^[0-9a-f]{64}$");
    }
}
