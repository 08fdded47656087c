using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace CalnoLio.Tests
{
    /// <summary>Job 3: the host menu, in a lobby of four behind the pinned-build check.</summary>
    public class HostMenuTests
    {
        [Fact]
        public void OnlyTheHostOpensTheMenuWhichShowsParticipantsObserversAndAnotherPluginsPanel()
        {
            using var lobby = new Lobby();
            string aliceFolder = GameRun.NewFolder(passPinnedBuilds: true), bobFolder = GameRun.NewFolder(passPinnedBuilds: true);
            GameRun.AddTestPlugin(aliceFolder, "HostPanelProbe");
            GameRun.AddTestPlugin(bobFolder, "HostPanelProbe");
            var alice = lobby.Join(aliceFolder, "Alice");
            Assert.Contains("Host panel API 1: registered True, again with another panel False", alice.Output);
            var bob = lobby.Join(bobFolder, "Bob");
            lobby.Join(AnotherBuild(GameRun.NewFolder(passPinnedBuilds: true)), "Carol");
            lobby.Join(Lobby.FolderWithoutCalnoLio(), "Dave");
            lobby.EnterLevel();

            // A client's menu key and ToggleHostMenu do nothing; nobody sees a menu, everyone sees the crosshair.
            lobby.PlayEach(1, (bob, new[] { "key O", "key F6" }));
            string bobScreen = bob.Screen();
            Assert.DoesNotContain("== window: CalnoLio ==", bobScreen);
            Assert.Contains("Crosshair: +", bobScreen);
            Assert.DoesNotContain("== window: CalnoLio ==", alice.Screen());

            // The host's key O opens it: every player's state, the probe's panel beside it in the wide window, and the
            // cursor proxy listed as an open game window (the crosshair goes).
            lobby.Play(0.5, "key O");
            string menu = lobby.ScreenUntil(alice, screen => screen.Contains("Dave\n  ✗ нет CalnoLio"));
            Assert.Contains("Alice\n  ✓ готов", menu);
            Assert.Contains("Bob\n  ✓ готов", menu);
            Assert.Contains("Carol\n  ✗ другая сборка игры / модов", menu);
            Assert.Contains("Dave\n  ✗ нет CalnoLio", menu);
            Assert.Contains("Панель пробы 880×740, меню открыто: True", menu);
            Assert.DoesNotContain("Crosshair", menu);

            // «В наблюдатели» marks Alice, then Bob, who leaves the draft and the choice list; Alice is unmarked again.
            lobby.Play(0.5, "click + Пара", "click — выбрать —", "click Bob");
            Assert.Contains("Пара 1\n  [Bob]\n  [— выбрать —]", alice.Screen());
            lobby.Play(0.5, "click В наблюдатели", "click В наблюдатели", "click — выбрать —");
            menu = alice.Screen();
            Assert.Contains("Alice\n  ✓ готов\n  [✓ НАБЛЮДАТЕЛЬ]", menu);
            Assert.Contains("Bob\n  ✓ готов\n  [✓ НАБЛЮДАТЕЛЬ]", menu);
            Assert.Contains("Пара 1\n  [— выбрать —]\n  [— выбрать —]", menu);
            Assert.Contains("Выберите участника пары 1:\n  [Carol]\n  [Dave]\n  [+ Пара]", menu);
            lobby.Play(0.5, "click Carol", "click ✓ НАБЛЮДАТЕЛЬ");
            menu = alice.Screen();
            Assert.Contains("Alice\n  ✓ готов\n  [В наблюдатели]", menu);
            Assert.Contains("Bob\n  ✓ готов\n  [✓ НАБЛЮДАТЕЛЬ]", menu);

            // The other plugin takes its panel away; its ToggleHostMenu closes and opens the menu, key O closes it.
            lobby.Play(0.5, "click Проба: убрать панель");
            Assert.DoesNotContain("Панель пробы", alice.Screen());
            lobby.Play(0.5, "key F6");
            string closed = alice.Screen();
            Assert.DoesNotContain("== window: CalnoLio ==", closed);
            Assert.Contains("Crosshair: +", closed);
            lobby.Play(0.5, "key F6");
            Assert.Contains("== window: CalnoLio ==", alice.Screen());
            lobby.Play(0.5, "key O");
            Assert.Contains("Crosshair: +", alice.Screen());
        }

        /// <summary>Another build of CalnoLio: the same plugin with a new module version id, which its ready token carries.</summary>
        static string AnotherBuild(string folder)
        {
            string dll = Path.Combine(folder, "BepInEx", "plugins", "CalnoLio", "CalnoLio.dll");
            byte[] bytes = File.ReadAllBytes(dll);
            byte[] mvid;
            using (var pe = new PEReader(new MemoryStream(bytes)))
            {
                MetadataReader metadata = pe.GetMetadataReader();
                mvid = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
            }
            int at = Enumerable.Range(0, bytes.Length - 15).First(i => bytes.AsSpan(i, 16).SequenceEqual(mvid));
            Guid.NewGuid().ToByteArray().CopyTo(bytes, at);
            File.WriteAllBytes(dll, bytes);
            return folder;
        }
    }
}
