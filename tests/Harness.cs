using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Tests start processes named like the game and share the machine's ports: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoriaModLauncher.Tests
{
    /// <summary>
    /// A temporary folder with a game root, a state folder, a backup folder and the data folder
    /// the stand-in serves, where the test publishes its mod set.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        public readonly string Root, Game, State, Backup, Data;

        public Sandbox()
        {
            Root = Path.Combine(Path.GetTempPath(), "hl-test-" + Guid.NewGuid().ToString("N"));
            Game = Path.Combine(Root, "game");
            State = Path.Combine(Root, "state");
            Backup = Path.Combine(Root, "backup");
            Data = Path.Combine(Root, "data");
            Directory.CreateDirectory(Path.Combine(Game, "Moria", "Content", "Paks"));
        }

        public string SetDir { get { return Path.Combine(Data, "example-owner", "sample-mods", "moria-mods"); } }

        public string InGame(string rel) { return Path.Combine(Game, rel); }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static string Sha(byte[] b) { using (var s = SHA256.Create()) return Util.Hex(s.ComputeHash(b)); }

        /// <summary>
        /// Serves the files (path → content) and a manifest of them with true sizes and hashes.
        /// Paths in keepLocal are settings files.
        /// </summary>
        public void Publish(string version, Dictionary<string, string> files, params string[] keepLocal)
        {
            if (Directory.Exists(SetDir)) Directory.Delete(SetDir, true);
            var list = new List<object>();
            foreach (var f in files)
            {
                byte[] b = Encoding.UTF8.GetBytes(f.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(SetDir, f.Key)));
                File.WriteAllBytes(Path.Combine(SetDir, f.Key), b);
                list.Add(new Dictionary<string, object> { { "path", f.Key }, { "size", b.Length }, { "sha256", Sha(b) }, { "component", "test" }, { "keepLocal", keepLocal.Contains(f.Key) } });
            }
            var m = new Dictionary<string, object> { { "app", "MoriaMods" }, { "protocol", 2 }, { "modSetVersion", version }, { "files", list } };
            File.WriteAllText(Path.Combine(SetDir, "manifest.json"), Json.Write(m));
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// The stand-in for GitHub's API from stubs/, started on a free loopback port.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        private readonly Process proc;
        public readonly string Url;

        public StandIn(string data, string token = null)
        {
            int port = Launcher.FreePort();
            Url = "http://127.0.0.1:" + port;
            proc = Launcher.Start(Path.Combine(Launcher.Dir, "GitHubApi.exe"), new[] { data, port.ToString() }.Concat(token == null ? new string[0] : new[] { "--token", token }));
            string first = proc.StandardOutput.ReadLine() ?? "";
            Assert.StartsWith("listening", first);
            // The request log is drained, so the stand-in never blocks on a full pipe.
            proc.StandardOutput.ReadToEndAsync();
        }

        public void Dispose()
        {
            try { proc.Kill(); proc.WaitForExit(5000); } catch { }
        }
    }

    /// <summary>
    /// Starts the built programs with mono, as a user runs them.
    /// </summary>
    static class Launcher
    {
        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string Exe { get { return Path.Combine(Dir, "H-Launcher.exe"); } }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Process Start(string exe, IEnumerable<string> args, Dictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        /// <summary>
        /// Runs H-Launcher (or the exe given) to its end; returns the exit code and what it printed.
        /// </summary>
        public static Tuple<int, string> Run(string[] args, Dictionary<string, string> env = null, string exe = null)
        {
            using (Process p = Start(exe ?? Exe, args, env))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "H-Launcher did not finish");
                return Tuple.Create(p.ExitCode, output + err.Result);
            }
        }

        /// <summary>
        /// The usual switches: the sandbox's game, state and backup folders and the stand-in.
        /// </summary>
        public static Tuple<int, string> Run(Sandbox sb, StandIn api, params string[] action)
        {
            return Run(action.Concat(new[] { "--game", sb.Game, "--state-dir", sb.State, "--backup-dir", sb.Backup, "--api-base", api.Url }).ToArray());
        }

        public static bool WaitFor(Func<bool> cond, int ms = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; System.Threading.Thread.Sleep(100); }
            return true;
        }
    }
}
