using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CalnoLio.Tests
{
    /// <summary>A relay and players, one launcher each in its own game folder: the first player creates the room and hosts.</summary>
    sealed class Lobby : IDisposable
    {
        public readonly GameRun.Running Relay;
        readonly List<GameRun.Running> players = new List<GameRun.Running>();
        readonly HashSet<GameRun.Running> gone = new HashSet<GameRun.Running>();
        public readonly string Address = "127.0.0.1:" + GameRun.FreePort();

        /// <summary>Starts the relay, then a player per name, in order, each in a fresh folder behind the pinned-build pass.</summary>
        public Lobby(params string[] names)
        {
            Relay = GameRun.Start("serve", Address.Split(':')[1]);
            try
            {
                Relay.WaitFor("[Relay] listening on " + Address);
                foreach (string name in names) Join(GameRun.NewFolder(passPinnedBuilds: true), name);
            }
            catch { Dispose(); throw; }
        }

        public GameRun.Running this[int index] => players[index];

        /// <summary>Starts a player in its own game folder and waits until it is in the room (one at a time, so the actor numbers follow the joining order).</summary>
        public GameRun.Running Join(string folder, string nickname)
        {
            var player = GameRun.Start(folder, nickname, Address, players.Count == 0 ? "create" : "join");
            players.Add(player);
            player.WaitInRoom();
            player.WaitFor(players.Count == 1 ? "created room calnolio as actor 1 (master client)" : "joined room calnolio as actor " + players.Count);
            return player;
        }

        /// <summary>Everyone in the room goes to the level with the host.</summary>
        public void EnterLevel(double seconds = 3) { Play(seconds, "scene Level_0"); }

        /// <summary>Types the host's commands, then lets every player run for `seconds`; returns what each printed meanwhile.</summary>
        public string[] Play(double seconds, params string[] hostCommands) => PlayEach(seconds, (players[0], hostCommands));

        /// <summary>Types each player's commands, then lets every player still there run for `seconds`; returns what each printed meanwhile ("" for one who quit).</summary>
        public string[] PlayEach(double seconds, params (GameRun.Running player, string[] commands)[] turns)
        {
            int[] from = players.Select(p => p.Output.Length).ToArray();
            string wait = "wait " + seconds.ToString(CultureInfo.InvariantCulture);
            foreach (var player in players.Where(p => !gone.Contains(p)))
                player.Send(turns.Where(t => t.player == player).SelectMany(t => t.commands).Append(wait).Append("frames 0").ToArray());
            return players.Select((p, i) => gone.Contains(p) ? "" : p.WaitFor("> frames 0", from[i])).ToArray();
        }

        /// <summary>The player's screen once it satisfies done (every player runs meanwhile), or the last one after `tries` tries.</summary>
        public string ScreenUntil(GameRun.Running player, Func<string, bool> done, int tries = 40)
        {
            string screen = null;
            for (int i = 0; i < tries && !done(screen = player.Screen()); i++) Play(0.5);
            return screen;
        }

        /// <summary>The player quits the game; later plays leave it out.</summary>
        public bool Quit(GameRun.Running player)
        {
            gone.Add(player);
            return player.Quit();
        }

        public void Dispose()
        {
            foreach (var player in players) player.Dispose();
            Relay.Dispose();
        }

        /// <summary>The pair-drafting part of a host menu screen.</summary>
        public static string Pairs(string screen)
        {
            int start = screen.IndexOf("Разбиение на пары", StringComparison.Ordinal), end = screen.IndexOf("О режимах", StringComparison.Ordinal);
            return start < 0 || end < start ? "" : screen.Substring(start, end - start);
        }

        /// <summary>A game folder whose BepInEx/plugins/CalnoLio is removed (and so needs no pinned-build pass).</summary>
        public static string FolderWithoutCalnoLio()
        {
            string folder = GameRun.NewFolder(passPinnedBuilds: true);
            Directory.Delete(Path.Combine(folder, "BepInEx", "plugins", "CalnoLio"), true);
            File.Delete(Path.Combine(folder, "BepInEx", "patchers", "PinnedBuildPass.dll"));
            return folder;
        }
    }
}
