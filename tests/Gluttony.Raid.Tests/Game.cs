using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Gluttony.Raid.Player;
using UnityEngine;
using Xunit;

// The engine stand-in is one process-wide engine, as Unity is: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gluttony.Raid.Tests
{
    /// <summary>Runs the game through the player's own scene builder, as a user would.</summary>
    static class Game
    {
        public const string Offline = "downloads.example=http://127.0.0.1:1";
        public static string DataDir { get; private set; }

        /// <summary>Starts the player's scene with a new save folder (or the last one, to resume); hosts is the RAID_HOST_MAP setting.</summary>
        public static RaidPrototype Start(bool resume = false, string hosts = Offline)
        {
            if (!resume || DataDir == null) DataDir = Directory.CreateTempSubdirectory("raid-test-").FullName;
            Environment.SetEnvironmentVariable(Application.DataFolderSetting, DataDir);
            Environment.SetEnvironmentVariable("RAID_HOST_MAP", hosts);
            var world = RaidScene.Start();
            UnityHost.Frame();
            return world;
        }
        public static void Run(float seconds) => UnityHost.Run(seconds);
        public static void Frame() => UnityHost.Frame();
        public static bool Shows(string text) => GuiRecorder.LastFrame.Any(r => r.Text.Contains(text));
        public static void Click(string text) { Assert.True(GuiRecorder.Click(text), "no button «" + text + "» on screen:\n" + Program.Screen()); UnityHost.Frame(); }
        public static void Press(KeyCode key) { UnityHost.Press(key); UnityHost.Frame(); }

        /// <summary>Lets the boot clips and the offline update screen pass, as a player pressing «Продолжить игру».</summary>
        public static void Boot(RaidPrototype world)
        {
            for (int frame = 0; frame < 60 * 60 && world.CinematicVisible; frame++) { GuiRecorder.Click("Продолжить игру"); UnityHost.Frame(); }
            Assert.False(world.CinematicVisible);
        }

        /// <summary>Kills living enemies (not the boss) until the condition holds, waiting for respawns when none is left.</summary>
        public static void Hunt(RaidPrototype world, Func<bool> done)
        {
            for (int round = 0; round < 20 && !done(); round++)
            {
                foreach (var enemy in world.Enemies.Where(e => !e.IsBoss && e.Alive && e.Available).ToList()) { if (done()) return; enemy.Hit(1e7f); }
                if (!done()) Run(31f);
            }
            Assert.True(done());
        }

        /// <summary>Plays the opening chapter to its end: club, first hunt, boss reveal, fall, sword, empowered hunt, warden; the hero is then home.</summary>
        public static RaidPrototype ReachHome()
        {
            var world = Start(); Boot(world);
            var opening = world.Opening;
            world.TeleportHero(opening.ClubPosition + Vector3.back);
            Assert.True(opening.Interact());
            Hunt(world, () => world.Progress.Level >= 2);
            Run(3.5f);
            Assert.Equal(OpeningStage.BossRevealed, opening.Stage);
            world.TeleportHero(world.Dungeon.BossRoomCenter + Vector3.up * .1f); Frame();
            world.Damage(world.Progress.MaxHealth, world.Boss); Run(1.5f);
            Assert.Equal(OpeningStage.Armory, opening.Stage);
            Assert.True(opening.InspectWeapon("sword") && opening.ShowInscription()); opening.CloseInscription();
            Assert.True(opening.ChooseSword());
            world.TeleportHero(opening.ArmoryCenter + new Vector3(0f, .1f, -5f));
            Assert.True(opening.Interact());
            Hunt(world, () => world.Progress.AtLevelLimit);
            world.TeleportHero(world.Dungeon.BossRoomCenter + Vector3.up * .1f); Frame();
            world.Boss.Hit(1e9f); Frame();
            Assert.True(opening.AtHome);
            return world;
        }

        /// <summary>Home after the opening with the goddess heard out, Enter through her pages.</summary>
        public static RaidPrototype ReachHomeAfterGoddess()
        {
            var world = ReachHome();
            for (int press = 0; press < 40 && world.Goddess.Visible; press++) Press(KeyCode.Return);
            Assert.False(world.Goddess.Visible);
            return world;
        }

        /// <summary>At the campfire: E, then the first card's «Начать вылазку»; the raid's enemies then stand still.</summary>
        public static void EnterFirstOffer(RaidPrototype world)
        {
            world.TeleportHero(world.Home.Campfire + Vector3.back * 3f);
            Press(KeyCode.E); Frame();
            Click("Начать вылазку");
            Assert.True(world.Expeditions.InRaid);
            foreach (var enemy in world.Enemies) enemy.enabled = false;
        }

        /// <summary>Runs the console player as its own process with typed input and switches, in a new save folder or the given one; returns its exit code and output.</summary>
        public static (int code, string output) Player(string input, params string[] switches) => Player(null, input, switches);
        public static (int code, string output) Player(string dataDir, string input, string[] switches)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (var s in switches) start.ArgumentList.Add(s);
            start.Environment[Application.DataFolderSetting] = dataDir ?? Directory.CreateTempSubdirectory("raid-test-").FullName;
            start.Environment["RAID_HOST_MAP"] = Offline;
            using var process = Process.Start(start);
            process.StandardInput.Write(input); process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(300_000), "the player did not end");
            return (process.ExitCode, output + error.Result);
        }
    }
}
