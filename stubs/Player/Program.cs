// Stand-in for the Unity player, not the player: runs the game's frames and takes typed commands.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Gluttony.Raid.Player
{
    public static class Program
    {
        /// <summary>Game time that runs after input ends without `quit`, unless the game quits first.</summary>
        public const float RunLimitSeconds = 1800f;

        public static int Main(string[] args)
        {
            RaidScene.Start();
            UnityHost.Frame();
            string line = "";
            while (UnityHost.ExitCode == null && (line = Console.ReadLine()) != null)
                if (!Execute(line.Trim())) return UnityHost.ExitCode ?? 0;
            // Once input ends without quit, this stub runs at most RunLimitSeconds of game time
            // and then exits with code 0 unless the game has quit first; a Unity player runs until
            // it quits.
            if (line == null) UnityHost.Run(RunLimitSeconds);
            return UnityHost.ExitCode ?? 0;
        }

        /// <summary>Runs one typed command; false for `quit`.</summary>
        static bool Execute(string line)
        {
            if (line.Length == 0) return true;
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string command = parts[0], rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (command)
            {
                case "quit": return false;
                case "wait":
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) UnityHost.Run(seconds);
                    else Console.WriteLine("wait needs seconds, e.g. wait 1.5");
                    break;
                case "down": case "up": case "press":
                    if (!Enum.TryParse<KeyCode>(rest, true, out var key) || !Enum.IsDefined(key)) { Console.WriteLine("unknown key: " + rest); break; }
                    if (command == "down") UnityHost.KeyDown(key); else if (command == "up") UnityHost.KeyUp(key); else UnityHost.Press(key);
                    UnityHost.Frame();
                    break;
                case "click":
                    if (GuiRecorder.Click(rest)) UnityHost.Frame(); else Console.WriteLine("no enabled button with text: " + rest);
                    break;
                case "tap":
                    var xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) { UnityHost.Tap(x, y); UnityHost.Frame(); }
                    else Console.WriteLine("tap needs X Y, e.g. tap 720 400");
                    break;
                case "screen": Console.Write(Screen()); break;
                default: Console.WriteLine("unknown command: " + command + " (wait, down, up, press, click, tap, screen, quit)"); break;
            }
            return true;
        }

        /// <summary>Everything the last frame drew as text, and the hero camera's position.</summary>
        public static string Screen()
        {
            var text = new System.Text.StringBuilder();
            foreach (var record in GuiRecorder.LastFrame.Where(r => !string.IsNullOrWhiteSpace(r.Text)))
                text.AppendLine(record.Kind == "button" ? (record.Enabled ? "[button] " : "[button, disabled] ") + record.Text : record.Kind + ": " + record.Text.Replace("\n", " / "));
            var world = UnityEngine.Object.FindAnyObjectByType<RaidPrototype>();
            if (world != null && world.View != null) text.AppendLine("camera: " + world.View.transform.position);
            return text.ToString();
        }
    }
}
