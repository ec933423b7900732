/*
 * Checks how SyncEngine plans, uninstalls and cleans leftovers, using only a temporary Sandbox
 * game folder. The helpers publish nothing. File describes what the manifest claims and can plant
 * a game copy. Track writes an installed-state entry as if the launcher had put the file there.
 * Engine uses an empty token and the default API base. That is enough because BuildPlan, Uninstall
 * and AfterSync only read and write local files and never go through Request.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MoriaModLauncher.Tests
{
    /// <summary>
    /// SyncEngine's rules on a temporary game folder, without the network.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// The returned ModFile describes text, not inGame. Its Size is the UTF-8 byte count
        /// ("same" gives 4) and its Sha is the hash of those bytes, so a game copy matches only
        /// when inGame equals text. The name hides System.IO.File, which is why the asserts spell
        /// it out.
        /// </summary>
        static ModFile File(Sandbox sb, string rel, string text, bool keepLocal = false, string inGame = null)
        {
            if (inGame != null) Sandbox.Write(sb.InGame(rel), inGame);
            byte[] b = Encoding.UTF8.GetBytes(text);
            return new ModFile { Path = rel, Size = b.Length, Sha = Sandbox.Sha(b), KeepLocal = keepLocal };
        }

        /// <summary>
        /// Only the state is written, not the game file, so a tracked path may be missing from the
        /// game folder (as gone.pak is). Each call loads, changes and saves the state, so calls add
        /// up.
        /// </summary>
        static void Track(Sandbox sb, string rel, string text, string backup = "", bool keepLocal = false)
        {
            var st = InstalledState.Load(sb.State, sb.Game);
            st.Files[rel] = new InstalledEntry { Sha = Sandbox.Sha(Encoding.UTF8.GetBytes(text)), Backup = backup, KeepLocal = keepLocal };
            st.ModSetVersion = "v1";
            st.Save(sb.Game);
        }

        static SyncEngine Engine(Sandbox sb) { return new SyncEngine("", sb.Game, sb.State, sb.Backup, null); }

        [Fact]
        public void BuildPlan_SortsEveryFileIntoItsKind()
        {
            using (var sb = new Sandbox())
            {
                const string dir = "Moria/Content/Paks/~mods/";
                var m = new Manifest { Version = "v2" };
                m.Files.Add(File(sb, dir + "same.pak", "same", inGame: "same"));
                m.Files.Add(File(sb, dir + "settings.ini", "server", keepLocal: true, inGame: "mine"));
                m.Files.Add(File(sb, dir + "fresh.pak", "fresh"));
                m.Files.Add(File(sb, dir + "original.pak", "mod", inGame: "original"));
                m.Files.Add(File(sb, dir + "ours.pak", "mod v2", inGame: "mod v1"));
                // State keys match manifest paths ignoring case.
                Track(sb, dir.ToUpperInvariant() + "OURS.PAK", "mod v1");
                Sandbox.Write(Path.Combine(sb.Backup, "orig.pak"), "original");
                Sandbox.Write(sb.InGame(dir + "backedup.pak"), "mod");
                Track(sb, dir + "backedup.pak", "mod", Path.Combine(sb.Backup, "orig.pak"));
                Sandbox.Write(sb.InGame(dir + "unchanged.pak"), "old");
                Track(sb, dir + "unchanged.pak", "old");
                Sandbox.Write(sb.InGame(dir + "edited.pak"), "edited by hand");
                Track(sb, dir + "edited.pak", "old");
                Track(sb, dir + "gone.pak", "old");

                SyncPlan plan = Engine(sb).BuildPlan(m);
                Func<string, PlanItem> at = name => plan.Items.Single(i => i.Rel.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase));
                Assert.Equal(PlanItem.Kind.UpToDate, at("same.pak").Action);
                Assert.Equal(PlanItem.Kind.KeepLocal, at("settings.ini").Action);
                // fresh.pak has no game copy, so there is nothing to back up. original.pak exists,
                // differs and is untracked, so it gets a backup. ours.pak is tracked, so it does
                // not.
                Assert.Equal(new object[] { PlanItem.Kind.Download, "nový", false }, new object[] { at("fresh.pak").Action, at("fresh.pak").Note, at("fresh.pak").NeedsBackup });
                Assert.Equal(new object[] { PlanItem.Kind.Download, "změněno", true }, new object[] { at("original.pak").Action, at("original.pak").Note, at("original.pak").NeedsBackup });
                Assert.Equal(new object[] { PlanItem.Kind.Download, "změněno", false }, new object[] { at("ours.pak").Action, at("ours.pak").Note, at("ours.pak").NeedsBackup });
                // backedup.pak is out of the set and its backup file exists, so Restore is chosen
                // before the game copy's hash is looked at.
                Assert.Equal(PlanItem.Kind.Restore, at("backedup.pak").Action);
                Assert.Equal(PlanItem.Kind.Remove, at("unchanged.pak").Action);
                Assert.Equal("už není v sadě modů", at("unchanged.pak").Note);
                Assert.Equal(PlanItem.Kind.LeaveModified, at("edited.pak").Action);
                // gone.pak has no backup and no game file, so BuildPlan's second loop skips it.
                Assert.DoesNotContain(plan.Items, i => i.Rel.EndsWith("gone.pak"));
                // Five manifest items plus backedup, unchanged and edited make 8. OURS.PAK is not
                // counted again because the second loop's set of manifest paths ignores case.
                Assert.Equal(8, plan.Items.Count);
                Assert.Equal(5, plan.Changes);
                // KeepLocal only plans; BuildPlan writes nothing, so the player's "mine" stays.
                Assert.Equal("mine", System.IO.File.ReadAllText(sb.InGame(dir + "settings.ini")));
            }
        }

        [Fact]
        public void Uninstall_CountsInDryRun_ThenRestoresCopiesAndEmptiesTheState()
        {
            using (var sb = new Sandbox())
            {
                const string dir = "Moria/Binaries/Win64/ue4ss/Mods/Test/";
                Sandbox.Write(sb.InGame(dir + "main.lua"), "mod");
                Track(sb, dir + "main.lua", "mod");
                Sandbox.Write(sb.InGame(dir + "settings.ini"), "my settings");
                Track(sb, dir + "settings.ini", "server", keepLocal: true);
                Sandbox.Write(Path.Combine(sb.Backup, "movie"), "original movie");
                Sandbox.Write(sb.InGame("Moria/Content/Movies/Intro.bk2"), "mod movie");
                Track(sb, "Moria/Content/Movies/Intro.bk2", "mod movie", Path.Combine(sb.Backup, "movie"));
                // In place with the manifest's hash, but missing from the state.
                var m = new Manifest { Version = "v1" };
                m.Files.Add(File(sb, dir + "extra.lua", "extra", inGame: "extra"));

                UninstallResult dry = new SyncEngine("", sb.Game, sb.State, sb.Backup, null) { DryRun = true }.Uninstall(m);
                // The state holds 3 entries. The manifest adds extra.lua, because it is in place
                // with a matching hash. main.lua, settings.ini and extra.lua count as removed,
                // Intro.bk2 as restored, and settings.ini also as config-backed. That gives 3, 3,
                // 1, 1.
                Assert.Equal(new[] { 3, 3, 1, 1 }, new[] { dry.Tracked, dry.Removed, dry.Restored, dry.ConfigBacked });
                Assert.Equal("mod movie", System.IO.File.ReadAllText(sb.InGame("Moria/Content/Movies/Intro.bk2")));
                // A dry run only counts, so nothing is copied and no removed_ folder exists yet.
                Assert.Empty(Directory.GetDirectories(sb.State, "removed_*"));

                var eng = Engine(sb);
                UninstallResult r = eng.Uninstall(null);
                // Without a manifest, extra.lua is no longer counted as ours. Removed drops to 2
                // and the file stays.
                Assert.Equal(new[] { 3, 2, 1, 1 }, new[] { r.Tracked, r.Removed, r.Restored, r.ConfigBacked });
                Assert.Equal("original movie", System.IO.File.ReadAllText(sb.InGame("Moria/Content/Movies/Intro.bk2")));
                Assert.False(System.IO.File.Exists(sb.InGame(dir + "main.lua")));
                Assert.False(System.IO.File.Exists(sb.InGame(dir + "settings.ini")));
                Assert.True(System.IO.File.Exists(sb.InGame(dir + "extra.lua")));
                string removed = Directory.GetDirectories(sb.State, "removed_*").Single();
                // The settings copy keeps its path relative to the game root inside the removed_
                // folder.
                Assert.Equal("my settings", System.IO.File.ReadAllText(Path.Combine(removed, dir + "settings.ini")));
                Assert.Equal("", eng.LocalVersion());
                Assert.Empty(InstalledState.Load(sb.State, sb.Game).Files);
            }
        }

        [Fact]
        public void AfterSync_DeletesMatchingLeftoversOnlyWhenApplied_AndWarnsOnStubMovies()
        {
            using (var sb = new Sandbox())
            {
                const string anyContent = "Moria/Binaries/Win64/ue4ss/Mods/WeaponStats/enabled.txt";
                const string otherHash = "Moria/Binaries/Win64/Mods/AutoStore/options.txt";
                Sandbox.Write(sb.InGame(anyContent), "1");
                Sandbox.Write(sb.InGame(otherHash), "not the old mod's file");
                var m = new Manifest { Version = "v1" };

                // The Movies folder does not exist yet, so every call returns null until the intro
                // file is written below.
                Assert.Null(Engine(sb).AfterSync(m, false));
                // apply together with DryRun still only warns, so the leftover survives.
                Assert.Null(new SyncEngine("", sb.Game, sb.State, sb.Backup, null) { DryRun = true }.AfterSync(m, true));
                Assert.True(System.IO.File.Exists(sb.InGame(anyContent)));
                Assert.Null(Engine(sb).AfterSync(m, true));
                Assert.False(System.IO.File.Exists(sb.InGame(anyContent)));
                // The test expects NexusLeftovers to accept any content at enabled.txt. It expects
                // options.txt to match only listed hashes, which this text lacks.
                Assert.True(System.IO.File.Exists(sb.InGame(otherHash)));

                Sandbox.Write(sb.InGame("Moria/Content/Movies/MOV_Logo_FreeRangeGames.bk2"), new string('x', 1828));
                // The test expects an intro of this name and length to count as an empty stub.
                Assert.Equal(NexusLeftovers.StubMoviesMessage, Engine(sb).AfterSync(m, false));
            }
        }
    }
}
