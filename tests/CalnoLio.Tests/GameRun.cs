/*
 * Builds throwaway game folders under the temp directory and drives the launcher as a child
 * `dotnet` process, typing commands into its standard input and collecting what it prints. The
 * launcher and test-only assemblies are located by walking up from the test output folder to the
 * directory holding CalnoLio.slnx, and the test build's configuration name is reused, so the stubs
 * must be built in the same configuration. Run is a one-shot session that always ends with quit
 * and waits for exit. Start returns a Running launcher whose output is buffered as it arrives, so
 * a relay and several players can run at once while a test sends commands and polls for text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CalnoLio.Tests
{
    /// <summary>Starts the launcher in a game folder, types the commands and returns what it printed.</summary>
    static class GameRun
    {
        /// <summary>
        /// Computed once when GameRun is first used; if no solution file is found it throws then,
        /// and every test that touches GameRun fails.
        /// </summary>
        static readonly string Root = FindRoot();
        /// <summary>
        /// The name of the output folder's parent, e.g. ".../bin/Release/net10.0/" gives "Release".
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        public static string Launcher => Path.Combine(Root, "stubs", "Launcher", "bin", Configuration, "net10.0", "Launcher.dll");

        static string PinnedBuildPass => Path.Combine(Root, "tests", "PinnedBuildPass", "bin", Configuration, "netstandard2.1", "PinnedBuildPass.dll");

        /// <summary>A fresh game folder; with passPinnedBuilds, laid out with the test-only patcher that passes the pinned-build check.</summary>
        public static string NewFolder(bool passPinnedBuilds = false)
        {
            // A GUID in "N" format (32 hex digits, no hyphens) gives every call its own folder, so
            // tests never share game state; nothing here deletes these folders.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calnolio-test-" + Guid.NewGuid().ToString("N"))).FullName;
            if (!passPinnedBuilds) return folder;
            // The layout folder sits beside Launcher.dll, and its whole tree is copied with the
            // same relative paths.
            string layout = Path.Combine(Path.GetDirectoryName(Launcher), "layout");
            foreach (string file in Directory.GetFiles(layout, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(layout, file));
                // Creates the intermediate folders of nested files; this is a no-op when they
                // already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // The config folder always exists afterwards, so tests can write files such as
            // CalnoLio.Tasks.json into it before the launcher starts.
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // File.Copy creates no folders, so the layout must already contain BepInEx/patchers.
            File.Copy(PinnedBuildPass, Path.Combine(folder, "BepInEx", "patchers", "PinnedBuildPass.dll"));
            return folder;
        }

        /// <summary>Puts a test-only plugin built under tests/ (e.g. HostPanelProbe) into the folder's BepInEx/plugins.</summary>
        public static void AddTestPlugin(string folder, string name)
        {
            string target = Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins", name)).FullName;
            // The project folder, the output folder and the dll file all take their name from
            // `name`.
            File.Copy(Path.Combine(Root, "tests", name, "bin", Configuration, "netstandard2.1", name + ".dll"), Path.Combine(target, name + ".dll"));
        }

        /// <summary>
        /// Returns all of stdout followed by all of stderr, so the order between lines of the two
        /// streams is lost.
        /// </summary>
        public static string Run(string folder, string nickname, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // ArgumentList passes each value as a single argument, so paths with spaces need no
            // quoting.
            foreach (string argument in new[] { Launcher, folder, nickname }) start.ArgumentList.Add(argument);
            using Process process = Process.Start(start);
            // Both streams are drained in the background before any input is written, so the child
            // cannot block on a full output pipe while the test is still writing.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            // quit is always the last command, and closing stdin afterwards gives the launcher end
            // of input.
            foreach (string command in commands.Append("quit")) process.StandardInput.WriteLine(command);
            process.StandardInput.Close();
            // Two-minute limit; on timeout the whole process tree is killed, and the stdout
            // collected so far goes into the exception message.
            if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException("The launcher did not quit:\n" + output.Result); }
            return output.Result + errors.Result;
        }

        /// <summary>A free loopback port for a relay.</summary>
        public static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; Stop releases it again, so only the
            // number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the launcher with these arguments (a player, or `serve PORT`) and keeps it running for typed commands.</summary>
        public static Running Start(params string[] arguments) => new Running(arguments);

        /// <summary>A launcher running alongside others: the test types commands and waits for its output.</summary>
        public sealed class Running : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// Appended to by both data handlers on background threads and read by the test thread,
            /// so every access locks it.
            /// </summary>
            readonly StringBuilder output = new StringBuilder();

            internal Running(string[] arguments)
            {
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (string argument in arguments.Prepend(Launcher)) start.ArgumentList.Add(argument);
                process = new Process { StartInfo = start };
                // A null Data marks the end of a stream; stdout and stderr lines are merged in
                // order of arrival, each ending in '\n'.
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
                process.Start();
                // The asynchronous line readers can only begin after Start.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            /// <summary>
            /// Returns a snapshot; later output does not change a string already returned.
            /// </summary>
            public string Output { get { lock (output) return output.ToString(); } }

            /// <summary>
            /// Writes without waiting for any effect; the launcher reads the commands in order.
            /// </summary>
            public void Send(params string[] commands) { foreach (string command in commands) process.StandardInput.WriteLine(command); }

            /// <summary>Waits until the output from position `from` on holds text and returns that output.</summary>
            public string WaitFor(string text, int from = 0, int seconds = 60)
            {
                for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
                {
                    string all = Output;
                    // The start is clamped to the current length so IndexOf cannot throw. E.g.
                    // with output "ab> x", from 2 and text "x", the text is found at 4 and "> x"
                    // is returned.
                    if (all.IndexOf(text, Math.Min(from, all.Length), StringComparison.Ordinal) >= 0) return all.Substring(from);
                }
                throw new TimeoutException("No \"" + text + "\" in:\n" + Output);
            }

            /// <summary>Runs frames for a while, then returns what `screen` printed.</summary>
            public string Screen(double waitSeconds = 0.5)
            {
                // The output length is taken before sending, so text printed earlier, including
                // earlier screens, is ignored.
                int from = Output.Length;
                // The invariant culture keeps "wait 0.5" written with a dot on any machine locale.
                // "frames 0" only acts as an end marker: its echoed line comes after the screen
                // text.
                Send("wait " + waitSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "screen", "frames 0");
                string text = WaitFor("> frames 0", from);
                // Cuts at the marker, leaving the output of the wait and screen commands.
                return text.Substring(0, text.IndexOf("> frames 0", StringComparison.Ordinal));
            }

            /// <summary>Runs frames until the launcher is in the room (a join completes during frames) and returns its output.</summary>
            public string WaitInRoom(int seconds = 60)
            {
                // Each round sends "wait 0.5" so the launcher runs the frames in which a join
                // completes, then checks again 500 ms later.
                for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(500))
                {
                    if (Output.Contains("room calnolio as actor")) return Output;
                    Send("wait 0.5");
                }
                // When time is up, one last check with a one-second limit, which throws
                // TimeoutException with the whole output if the text is still absent.
                return WaitFor("room calnolio as actor", 0, 1);
            }

            /// <summary>
            /// True when the launcher exits within 30 seconds; the Process object itself is only
            /// released by Dispose.
            /// </summary>
            public bool Quit() { Send("quit"); return process.WaitForExit(30_000); }

            public void Dispose()
            {
                // Kills the process tree if it is still running, e.g. after a failed assertion, so
                // no launcher outlives its test.
                if (!process.HasExited) process.Kill(true);
                process.Dispose();
            }
        }

        /// <summary>
        /// Walks up from the test output directory one parent at a time until the solution file is
        /// found or the root is passed.
        /// </summary>
        static string FindRoot()
        {
            for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "CalnoLio.slnx"))) return dir.FullName;
            throw new DirectoryNotFoundException("CalnoLio.slnx not found above " + AppContext.BaseDirectory);
        }
    }
}
