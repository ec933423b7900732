/*
 * Runs the built launcher exe under mono against a sandboxed game folder and a StandIn API built
 * from the sandbox data, then checks exit codes, output text and the files left behind. Each test
 * builds a Sandbox, publishes a mod set with Publish, and calls Launcher.Run with switches such as
 * --check, --sync, --uninstall or --launch. The runs are often chained, so a later run sees the
 * state an earlier one wrote. The exit codes asserted here are 0 for success, 1 for a check with
 * work pending, 2 for a running game, 3 for a hash mismatch, 4 for an unreachable API address and
 * 5 for usage or configuration errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MoriaModLauncher.Tests
{
    /// <summary>
    /// Each job started from the built exe under mono, against the stand-in in stubs/.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Relative game paths used as manifest keys; InGame maps them into the sandbox game
        /// folder, and the backup and removed_* folders mirror the same layout.
        /// </summary>
        const string Pak = "Moria/Content/Paks/~mods/Test_P.pak";
        const string Lua = "Moria/Binaries/Win64/ue4ss/Mods/Test Mod/Scripts/main.lua";
        const string Ini = "Moria/Binaries/Win64/ue4ss/Mods/Test Mod/settings.ini";

        /// <summary>
        /// Turns alternating path and content arguments into a map for Publish; Set(Pak, "pak v1",
        /// Lua, "lua v1") gives two entries. Arguments must come in pairs, because with an odd
        /// count pathsAndTexts[i + 1] throws, and a repeated path keeps its last content.
        /// </summary>
        static Dictionary<string, string> Set(params string[] pathsAndTexts)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i < pathsAndTexts.Length; i += 2) d[pathsAndTexts[i]] = pathsAndTexts[i + 1];
            return d;
        }

        [Fact]
        public void Usage_HelpExitsZero_UnknownSwitchExitsFive()
        {
            // Help must list --uninstall; an unknown switch, even after a valid one, gives exit 5
            // together with the usage text and its exit-code section.
            var help = Launcher.Run(new[] { "--help" });
            Assert.Equal(0, help.Item1);
            Assert.Contains("--uninstall", help.Item2);
            var bad = Launcher.Run(new[] { "--sync", "--bogus" });
            Assert.Equal(5, bad.Item1);
            Assert.Contains("Návratové kódy", bad.Item2);
        }

        [Fact]
        public void Check_ReportsPendingDownloads_ThenNothingAfterSync()
        {
            // Before any sync the state folder holds no installed version, so the check lists both
            // files to download and exits 1 without writing into the game folder.
            using (var sb = new Sandbox())
            {
                sb.Publish("2026.12.01-1", Set(Pak, "pak v1", Lua, "lua v1"));
                // A file of the old Nexus collection: reported by a check, cleaned by a sync.
                string leftover = sb.InGame("Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/enabled.txt");
                Sandbox.Write(leftover, "1");
                using (var api = new StandIn(sb.Data))
                {
                    var before = Launcher.Run(sb, api, "--check");
                    Assert.Equal(1, before.Item1);
                    Assert.Contains("GitHub: verze 2026.12.01-1, lokálně: (zatím nic)", before.Item2);
                    Assert.Contains("Aktuální: 0  stáhnout: 2", before.Item2);
                    Assert.Contains("Nalezen zbytek starého modu (Nexus)", before.Item2);
                    Assert.False(File.Exists(sb.InGame(Pak)));
                    Assert.True(File.Exists(leftover));

                    // The sync installs both files and deletes the leftover, so the second check
                    // finds nothing pending and exits 0.
                    Assert.Equal(0, Launcher.Run(sb, api, "--sync").Item1);
                    var after = Launcher.Run(sb, api, "--check");
                    Assert.Equal(0, after.Item1);
                    Assert.Contains("lokálně: 2026.12.01-1", after.Item2);
                    Assert.Contains("Aktuální: 2  stáhnout: 0", after.Item2);
                    Assert.False(File.Exists(leftover));
                }
            }
        }

        [Fact]
        public void Sync_InstallsBacksUpKeepsSettingsRemovesAndRestores()
        {
            using (var sb = new Sandbox())
            {
                // A game file already at a mod path must be moved to the backup folder by the
                // sync, and put back once no published set contains that path.
                Sandbox.Write(sb.InGame(Pak), "original pak");
                // The trailing Ini argument marks settings.ini as a settings file: a later sync
                // keeps the player's copy instead of overwriting it with the published one.
                sb.Publish("v1", Set(Pak, "pak v1", Lua, "lua v1", Ini, "ini v1"), Ini);
                using (var api = new StandIn(sb.Data))
                {
                    var dry = Launcher.Run(sb, api, "--sync", "--dry-run");
                    Assert.Equal(0, dry.Item1);
                    Assert.Equal("original pak", File.ReadAllText(sb.InGame(Pak)));
                    Assert.False(File.Exists(sb.InGame(Lua)));
                    // The && short-circuits, so a dry run that never creates the state folder
                    // passes instead of GetFiles throwing; no installed_* record may be written.
                    Assert.False(Directory.Exists(sb.State) && Directory.GetFiles(sb.State, "installed_*").Any());

                    var sync = Launcher.Run(sb, api, "--sync");
                    Assert.Equal(0, sync.Item1);
                    // 3/3 counts the pak, the script and the settings file, each checked against
                    // its hash.
                    Assert.Contains("Ověřeno 3/3 souborů (SHA-256).", sync.Item2);
                    Assert.Equal("pak v1", File.ReadAllText(sb.InGame(Pak)));
                    Assert.Equal("lua v1", File.ReadAllText(sb.InGame(Lua)));
                    Assert.Equal("original pak", File.ReadAllText(Path.Combine(sb.Backup, Pak)));

                    // The player changes the settings; the next set drops the pak and the script.
                    File.WriteAllText(sb.InGame(Ini), "my settings");
                    // v2 holds only the settings file, so the sync must delete the v1 script,
                    // return the backed-up pak and leave the changed settings; the following check
                    // exits 0 because nothing is pending.
                    sb.Publish("v2", Set(Ini, "ini v2"), Ini);
                    var next = Launcher.Run(sb, api, "--sync");
                    Assert.Equal(0, next.Item1);
                    Assert.Equal("original pak", File.ReadAllText(sb.InGame(Pak)));
                    Assert.False(File.Exists(sb.InGame(Lua)));
                    Assert.Equal("my settings", File.ReadAllText(sb.InGame(Ini)));
                    Assert.Equal(0, Launcher.Run(sb, api, "--check").Item1);
                }
            }
        }

        [Fact]
        public void Sync_RefusesAFileWhoseBytesDoNotMatchTheManifest()
        {
            using (var sb = new Sandbox())
            {
                sb.Publish("v1", Set(Pak, "pak v1"));
                // Overwrites the published copy after Publish, so the served bytes no longer match
                // the hash the manifest lists for Pak.
                File.WriteAllText(Path.Combine(sb.SetDir, Pak), "pak XX");
                using (var api = new StandIn(sb.Data))
                {
                    var r = Launcher.Run(sb, api, "--sync");
                    // Exit 3 names the failing path. The target folder must exist, since GetFiles
                    // throws otherwise, yet hold no file of any name.
                    Assert.Equal(3, r.Item1);
                    Assert.Contains(Pak, r.Item2);
                    Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(sb.InGame(Pak))));
                }
            }
        }

        [Fact]
        public void Launch_StartsTheGameAfterSync()
        {
            using (var sb = new Sandbox())
            {
                string marker = Path.Combine(sb.Game, "launched.txt");
                // A shell script named as the game writes launched.txt into its working directory,
                // so the marker appears in sb.Game only when the launcher starts it from there.
                Sandbox.Write(Path.Combine(sb.Game, "Moria.exe"), "#!/bin/sh\necho started > \"$PWD/launched.txt\"\n");
                // Without the execute bit the script could not be started as a process.
                Process.Start("chmod", "+x \"" + Path.Combine(sb.Game, "Moria.exe") + "\"").WaitForExit();
                sb.Publish("v1", Set(Pak, "pak v1"));
                using (var api = new StandIn(sb.Data))
                {
                    var r = Launcher.Run(sb, api, "--sync", "--launch");
                    Assert.Equal(0, r.Item1);
                    Assert.Contains("Spouštím Moria.exe", r.Item2);
                    // The marker may be written only after Run has returned, so it is polled
                    // rather than checked once.
                    Assert.True(Launcher.WaitFor(() => File.Exists(marker)), "the game was not started");
                }
            }
        }

        [Fact]
        public void Uninstall_RemovesModsRestoresOriginalsAndCopiesSettings()
        {
            using (var sb = new Sandbox())
            {
                Sandbox.Write(sb.InGame(Pak), "original pak");
                sb.Publish("v1", Set(Pak, "pak v1", Lua, "lua v1", Ini, "ini v1"), Ini);
                using (var api = new StandIn(sb.Data))
                {
                    Assert.Equal(0, Launcher.Run(sb, api, "--sync").Item1);
                    var r = Launcher.Run(sb, api, "--uninstall");
                    Assert.Equal(0, r.Item1);
                    // The counts trace this set: the pak and the script are removed (2), the
                    // backed-up original pak is restored (1), and the settings file is copied
                    // aside (1) before it leaves the game folder.
                    Assert.Contains("HOTOVO – odebráno 2, vráceno původních 1, nastavení zálohováno 1.", r.Item2);
                    Assert.Equal("original pak", File.ReadAllText(sb.InGame(Pak)));
                    Assert.False(File.Exists(sb.InGame(Lua)));
                    Assert.False(File.Exists(sb.InGame(Ini)));
                    // Single demands exactly one removed_* folder; it mirrors the game paths and
                    // holds the last installed settings.
                    string removed = Directory.GetDirectories(sb.State, "removed_*").Single();
                    Assert.Equal("ini v1", File.ReadAllText(Path.Combine(removed, Ini)));
                    // Uninstall also clears the installed-version record, so a check again reports
                    // no local version.
                    Assert.Contains("lokálně: (zatím nic)", Launcher.Run(sb, api, "--check").Item2);
                }
            }
        }

        [Fact]
        public void Errors_MapToTheirExitCodes()
        {
            using (var sb = new Sandbox())
            {
                sb.Publish("v1", Set(Pak, "pak v1"));
                // Shared arguments; each call appends an API base and the switch.
                string[] where = { "--game", sb.Game, "--state-dir", sb.State, "--api-base" };
                // FreePort gives a port with nothing listening, so the connection fails and the
                // exit is 4; an https base to an outside host gives 5 instead.
                Assert.Equal(4, Launcher.Run(where.Concat(new[] { "http://127.0.0.1:" + Launcher.FreePort(), "--check" }).ToArray()).Item1);
                Assert.Equal(5, Launcher.Run(where.Concat(new[] { "https://example.com", "--check" }).ToArray()).Item1);
                // A StandIn built with a second argument answers this launcher with HTTP 401,
                // which is reported and mapped to exit 5.
                using (var api = new StandIn(sb.Data, "secret"))
                {
                    var r = Launcher.Run(sb, api, "--check");
                    Assert.Equal(5, r.Item1);
                    Assert.Contains("HTTP 401", r.Item2);
                }
                // A process named like the game (Game.IsRunning) blocks a sync.
                string fake = Path.Combine(sb.Root, "Moria");
                // A copy of sleep named like the game, kept alive for 60 seconds, makes the
                // launcher see the game as running. The sync then exits 2 before installing
                // anything, and the finally block kills the process so it cannot outlive the test.
                File.Copy("/bin/sleep", fake);
                using (var api = new StandIn(sb.Data))
                using (Process game = Process.Start(fake, "60"))
                {
                    try
                    {
                        Assert.Equal(2, Launcher.Run(sb, api, "--sync").Item1);
                        Assert.False(File.Exists(sb.InGame(Pak)));
                    }
                    finally { game.Kill(); }
                }
            }
        }

        [Fact]
        public void GameFolder_FromConfigWhenItIsAGameRoot_ElseExitFive()
        {
            using (var sb = new Sandbox())
            {
                sb.Publish("v1", Set(Pak, "pak v1"));
                // There is no --game switch, so the game folder comes only from config.json in the
                // state folder.
                string[] args = { "--check", "--state-dir", sb.State };
                using (var api = new StandIn(sb.Data))
                {
                    // sb.Game is a game root, so the check runs normally and exits 1 for the
                    // pending pak.
                    Sandbox.Write(Path.Combine(sb.State, "config.json"), Json.Write(new Dictionary<string, object> { { "gameDir", sb.Game } }));
                    var r = Launcher.Run(args.Concat(new[] { "--api-base", api.Url }).ToArray());
                    Assert.Equal(1, r.Item1);
                    Assert.Contains("hra: " + sb.Game, r.Item2);

                    // sb.Root is not a game root, so the configured folder is rejected with exit
                    // 5.
                    Sandbox.Write(Path.Combine(sb.State, "config.json"), Json.Write(new Dictionary<string, object> { { "gameDir", sb.Root } }));
                    r = Launcher.Run(args.Concat(new[] { "--api-base", api.Url }).ToArray());
                    Assert.Equal(5, r.Item1);
                    Assert.Contains("Složka hry nenalezena", r.Item2);
                }
            }
        }

        [Fact]
        public void SelfUpdate_SwapsAVerifiedNewerExe_KeepsItOnAWrongHash()
        {
            using (var sb = new Sandbox())
            {
                sb.Publish("v1", Set(Pak, "pak v1"));
                // Launcher release files live under the repository folder in the StandIn data; the
                // exe asset and latest.json there describe version 9.9.0.
                string repo = Path.Combine(sb.Data, "example-owner", "example-modpack");
                string asset = Path.Combine(repo, "releases", "h-launcher-9.9.0", "H-Launcher.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(asset));
                // A copy of the built exe with a mark at its end, so the swap can be seen.
                byte[] newExe = File.ReadAllBytes(Launcher.Exe).Concat(new byte[] { 0x4D, 0x41, 0x52, 0x4B }).ToArray();
                File.WriteAllBytes(asset, newExe);
                // The bad-hash pass runs first. Each pass uses its own app folder holding a fresh
                // copy of the built exe, so the first pass cannot affect the second.
                foreach (bool goodHash in new[] { false, true })
                {
                    string app = Path.Combine(sb.Root, goodHash ? "app-good" : "app-bad"), exe = Path.Combine(app, "H-Launcher.exe");
                    Directory.CreateDirectory(app);
                    File.Copy(Launcher.Exe, exe);
                    // Only the good pass publishes the real SHA-256 of newExe; the other pass
                    // publishes a hash that cannot match it.
                    string sha = goodHash ? Sandbox.Sha(newExe) : new string('0', 64);
                    Sandbox.Write(Path.Combine(repo, "h-launcher", "latest.json"), "{\"version\":\"9.9.0\",\"sha256\":\"" + sha + "\"}");
                    string stamp = Path.Combine(app, "stamp.txt");
                    using (var api = new StandIn(sb.Data))
                    {
                        // The copied exe is run, not Launcher.Exe, so the swap replaces the copy;
                        // HLAUNCHER_UPDATE_STAMP tells the restarted launcher where to write its
                        // stamp.
                        var r = Launcher.Run(new[] { "--check", "--game", sb.Game, "--state-dir", sb.State, "--api-base", api.Url },
                                             new Dictionary<string, string> { { "HLAUNCHER_UPDATE_STAMP", stamp } }, exe);
                        if (goodHash)
                        {
                            // With a matching hash the exe is replaced by newExe and restarted.
                            // Success needs the stamp to be written, the OldName file to be gone,
                            // and the exe to match newExe byte for byte.
                            Assert.Equal(0, r.Item1);
                            Assert.Contains("Aktualizuji launcher na 9.9.0", r.Item2);
                            Assert.True(Launcher.WaitFor(() => File.Exists(stamp) && !File.Exists(Path.Combine(app, SelfUpdate.OldName))), "no restart with --updated");
                            Assert.Equal(newExe, File.ReadAllBytes(exe));
                            Assert.StartsWith("ok 2.4.1", File.ReadAllText(stamp));
                        }
                        else
                        {
                            // With a wrong hash the update is dropped: the exe is unchanged, no
                            // NewName file stays behind, no restart happens, and the check itself
                            // exits 1 for the pending pak.
                            Assert.Equal(1, r.Item1);
                            Assert.Equal(File.ReadAllBytes(Launcher.Exe), File.ReadAllBytes(exe));
                            Assert.False(File.Exists(Path.Combine(app, SelfUpdate.NewName)));
                            Assert.False(File.Exists(stamp));
                        }
                    }
                }
            }
        }
    }
}
