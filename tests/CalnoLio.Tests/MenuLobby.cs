using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CalnoLio.Tests
{
    /// <summary>A relay and players for the host-menu tests (jobs 3-5): the first player creates the room and hosts.</summary>
    sealed class MenuLobby : IDisposable
    {
        readonly GameRun.Running relay;
        readonly List<GameRun.Running> players = new List<GameRun.Running>();
        public readonly string Address = "127.0.0.1:" + GameRun.FreePort();

        public MenuLobby()
        {
            relay = GameRun.Start("serve", Address.Split(':')[1]);
            relay.WaitFor("[Relay] listening on " + Address);
        }

        public GameRun.Running this[int index] => players[index];

        /// <summary>Starts a player in its own game folder and waits until it is in the room.</summary>
        public GameRun.Running Join(string folder, string nickname)
        {
            var player = GameRun.Start(folder, nickname, Address, players.Count == 0 ? "create" : "join");
            players.Add(player);
            player.WaitInRoom();
            return player;
        }

        /// <summary>Everyone in the room goes to the level with the host.</summary>
        public void EnterLevel() { Play(3, "scene Level_0"); }

        /// <summary>Types the host's commands, then lets every player run for `seconds`; returns what each printed meanwhile.</summary>
        public string[] Play(double seconds, params string[] hostCommands) => PlayEach(seconds, (players[0], hostCommands));

        public string[] PlayEach(double seconds, params (GameRun.Running player, string[] commands)[] turns)
        {
            int[] from = players.Select(p => p.Output.Length).ToArray();
            string wait = "wait " + seconds.ToString(CultureInfo.InvariantCulture);
            foreach (var player in players)
                player.Send(turns.Where(t => t.player == player).SelectMany(t => t.commands).Append(wait).Append("frames 0").ToArray());
            return players.Select((p, i) => p.WaitFor("> frames 0", from[i])).ToArray();
        }

        /// <summary>The host's screen once it satisfies done (every player runs meanwhile), or the last one after 30 tries.</summary>
        public string HostScreenUntil(Func<string, bool> done)
        {
            string screen = players[0].Screen();
            for (int i = 1; i < 30 && !done(screen); i++) { Play(0.5); screen = players[0].Screen(); }
            return screen;
        }

        public void Dispose()
        {
            foreach (var player in players) player.Dispose();
            relay.Dispose();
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
