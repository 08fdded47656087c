using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CalnoLio.Tests
{
    /// <summary>Starts the launcher in a game folder, types the commands and returns what it printed.</summary>
    static class GameRun
    {
        static readonly string Root = FindRoot();
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        public static string Launcher => Path.Combine(Root, "stubs", "Launcher", "bin", Configuration, "net10.0", "Launcher.dll");

        static string PinnedBuildPass => Path.Combine(Root, "tests", "PinnedBuildPass", "bin", Configuration, "netstandard2.1", "PinnedBuildPass.dll");

        /// <summary>A fresh game folder; with passPinnedBuilds, laid out with the test-only patcher that passes the pinned-build check.</summary>
        public static string NewFolder(bool passPinnedBuilds = false)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calnolio-test-" + Guid.NewGuid().ToString("N"))).FullName;
            if (!passPinnedBuilds) return folder;
            string layout = Path.Combine(Path.GetDirectoryName(Launcher), "layout");
            foreach (string file in Directory.GetFiles(layout, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(layout, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.Copy(PinnedBuildPass, Path.Combine(folder, "BepInEx", "patchers", "PinnedBuildPass.dll"));
            return folder;
        }

        public static string Run(string folder, string nickname, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string argument in new[] { Launcher, folder, nickname }) start.ArgumentList.Add(argument);
            using Process process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            foreach (string command in commands.Append("quit")) process.StandardInput.WriteLine(command);
            process.StandardInput.Close();
            if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException("The launcher did not quit:\n" + output.Result); }
            return output.Result + errors.Result;
        }

        static string FindRoot()
        {
            for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "CalnoLio.slnx"))) return dir.FullName;
            throw new DirectoryNotFoundException("CalnoLio.slnx not found above " + AppContext.BaseDirectory);
        }
    }
}
