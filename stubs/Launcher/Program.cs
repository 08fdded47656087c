// Stand-in for the game executable with its mod loader: lays out the game folder, runs preloader, game boot and chainloader, then typed commands.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
    const float FrameSeconds = 1f / 60f;
    const int SettleFrames = 3; // frames run after key, click and scene so the effects and messages go through

    static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        if (args.Length >= 1 && args[0] == "serve") return Serve(args);
        if (args.Length < 2 || args.Length > 4) return Usage();
        string game = Path.GetFullPath(args[0]), nickname = args[1], relay = null, room = "create";
        for (int i = 2; i < args.Length; i++)
        {
            if (args[i] == "create" || args[i] == "join") room = args[i];
            else if (i == 2) relay = args[i];
            else return Usage();
        }

        LayOut(game);
        Paths.SetGameRoot(game);
        Directory.SetCurrentDirectory(game);
        Preloader.Run();
        GameRuntime.Start(nickname, relay, room == "create"); // the game stand-in's boot (stubs/Game)
        Chainloader.Start();
        Frames(SettleFrames);
        Commands();
        return 0;
    }

    static int Usage()
    {
        Console.Error.WriteLine("usage: Launcher <gameFolder> <nickname> [relay host:port] [create|join]\n       Launcher serve <port>");
        return 2;
    }

    /// <summary>`serve <port>`: the loopback relay that carries a lobby between launchers (127.0.0.1 only; port 0 = a free one). Stops on `quit` or when killed.</summary>
    static int Serve(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out int port) || port < 0 || port > 65535) return Usage();
        using var relay = Photon.Pun.RelayServer.Start(port, Console.WriteLine);
        Console.WriteLine("[Relay] listening on 127.0.0.1:" + relay.Port);
        string line;
        while ((line = Console.ReadLine()) != null) if (line.Trim() == "quit") return 0;
        Thread.Sleep(Timeout.Infinite); // no input (e.g. started in the background): serve until killed
        return 0;
    }

    /// <summary>A game folder without BepInEx/ gets a copy of the built layout/ (patcher, CalnoLio, mods, empty config).</summary>
    static void LayOut(string game)
    {
        if (Directory.Exists(Path.Combine(game, "BepInEx"))) return;
        string layout = Path.Combine(AppContext.BaseDirectory, "layout");
        foreach (string dir in Directory.GetDirectories(layout, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(game, Path.GetRelativePath(layout, dir)));
        foreach (string file in Directory.GetFiles(layout, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(game, Path.GetRelativePath(layout, file)));
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        Console.WriteLine("[Launcher] laid out " + Path.Combine(game, "BepInEx"));
    }

    static void Commands()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (command)
                {
                    case "key": EngineLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); Frames(SettleFrames); break;
                    case "click":
                        EngineLoop.Click(rest); Frames(SettleFrames);
                        if (!EngineLoop.LastClickUsed) { EngineLoop.Click(null); Console.WriteLine("(nothing to click: " + rest + ")"); }
                        break;
                    case "frames": Frames(int.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "wait": Wait(double.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "scene":
                        // "scene NAME additive" loads it beside the open scenes.
                        bool additive = rest.EndsWith(" additive", StringComparison.Ordinal);
                        SceneManager.LoadScene(additive ? rest.Substring(0, rest.Length - 9).Trim() : rest, additive ? LoadSceneMode.Additive : LoadSceneMode.Single);
                        Frames(SettleFrames); break;
                    case "screen": string screen = EngineLoop.Screen(); Console.Write(screen.EndsWith("\n") ? screen : screen + "\n"); break;
                    case "quit": Quit(); return;
                    default: Console.WriteLine("[Launcher] unknown command: " + command + " (key K, click TEXT, frames N, wait SECONDS, scene NAME [additive], screen, quit)"); break;
                }
            }
            catch (Exception e) { Console.WriteLine("[Launcher] " + command + " failed: " + (e is TargetInvocationException t ? t.InnerException : e).Message); }
        }
        Quit();
    }

    static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(FrameSeconds); }

    /// <summary>60 frames per second of game time, paced to real time so other players' messages arrive meanwhile.</summary>
    static void Wait(double seconds)
    {
        int count = (int)Math.Round(seconds * 60);
        var clock = Stopwatch.StartNew();
        for (int i = 0; i < count; i++)
        {
            EngineLoop.Frame(FrameSeconds);
            int ahead = (int)((i + 1) * 1000.0 / 60 - clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }
    }

    static void Quit()
    {
        int code = 0;
        try
        {
            if (Photon.Pun.PhotonNetwork.IsConnected) Photon.Pun.PhotonNetwork.Disconnect();
            EngineLoop.Shutdown();
        }
        catch (Exception e) { Console.WriteLine("[Launcher] shutdown failed: " + e); code = 1; }
        Console.Out.Flush();
        Environment.Exit(code);
    }
}
