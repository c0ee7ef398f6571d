// The start: loads NukeStrike the way MelonLoader does inside BONELAB (on the stand-ins of stubs/), then
// reads one command a line and plays the game's and the player's part. See README.md for the commands.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Bonelab;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Set once from the command line. It guards every path into LabFusion: Lobby, and the InLobby
    /// check in spawn.
    /// </summary>
    static bool _fusion;

    static void Main(string[] args)
    {
        _fusion = args.Contains("--fusion");
        Game.Start(_fusion, args.Contains("--pallet"));
        string line;
        // Runs until the input ends (ReadLine gives null), so a piped script of commands plays
        // through and exits.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and "#" lines are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // A missing word throws IndexOutOfRangeException and a bad number throws
            // FormatException, so both give "missing or bad argument". Any other exception prints
            // its message, and the loop goes on with the next line.
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            { Console.WriteLine($"{line}: missing or bad argument"); }
            catch (Exception e) { Console.WriteLine($"{line}: {e.Message}"); }
        }
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse with a dot on any system locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// "left" gives true and "right" gives false. Any other word throws FormatException, which ends
    /// as a bad argument.
    /// </summary>
    static bool Left(string s) => s == "left" || (s == "right" ? false : throw new FormatException());
    /// <summary>
    /// Reads three words in a row from index i, so "at 0 1.6 5 90" gives V(a, 1) = (0, 1.6, 5), and
    /// a[4] = 90 is the yaw.
    /// </summary>
    static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

    static void Run(string[] a)
    {
        // Prints a hint and returns false when no level is loaded, because the player rig and
        // controllers exist only after a level load.
        bool NeedLevel() { if (!Game.LevelLoaded) Console.WriteLine("load a level first (level)"); return Game.LevelLoaded; }
        switch (a[0])
        {
            case "level": Game.LoadLevel(); break;
            case "unload": Game.UnloadLevel(); break;
            case "at": if (NeedLevel()) Game.At(V(a, 1), a.Length > 4 ? F(a[4]) : 0f, a.Length > 5 ? F(a[5]) : 0f); break;
            case "point": if (NeedLevel()) Game.Point(F(a[1]), F(a[2])); break;
            case "hand": if (NeedLevel()) Game.PutHand(Left(a[1]), V(a, 2)); break;
            case "menu":
                if (!Game.Menu(string.Join(" ", a.Skip(1)))) Console.WriteLine("no such menu element");
                break;
            // Only the word "on" presses the button; any other word releases it.
            case "button": if (NeedLevel()) Game.Controller(Left(a[1])).SetButton(a[2], a[3] == "on"); break;
            case "stick": if (NeedLevel()) Game.Controller(Left(a[1])).SetThumbStickAxis(new Vector2(F(a[2]), F(a[3]))); break;
            // The trigger is always set on the right controller, the hand that Point aims.
            case "trigger": if (NeedLevel()) Game.Controller(false).SetTrigger(F(a[1])); break;
            case "grip": if (NeedLevel()) Game.Controller(Left(a[1])).SetGripForce(F(a[2])); break;
            case "spawn":
                if (!NeedLevel()) break;
                // The spawn goes through LabFusion only with --fusion and inside a lobby. _fusion
                // is checked first, so InLobby is never called without it.
                if (_fusion && InLobby()) LobbySpawn(a[1], V(a, 2)); else Game.Spawn(a[1], V(a, 2));
                break;
            case "box":
                if (!NeedLevel()) break;
                // The optional eighth word is a mass, which makes a loose prop. The ninth is
                // parsed as a byte and handed to Lobby.Network.
                var box = Game.Box(V(a, 1), V(a, 4), a.Length > 7 ? F(a[7]) : (float?)null);
                if (a.Length > 8) Lobby(() => LabFusion.Lobby.Network(box, byte.Parse(a[8])));
                break;
            case "npc": if (NeedLevel()) Game.Npc(V(a, 1)); break;
            // Needs no level. The object starts inactive only when its sixth word is "off".
            case "object": Game.LevelObject(a[1], V(a, 2), !(a.Length > 5 && a[5] == "off")); break;
            case "activate": if (!Game.Activate(a[1])) Console.WriteLine("no object " + a[1]); break;
            case "wait": Game.Wait(F(a[1])); break;
            case "lobby": Lobby(() => LabFusion.Lobby.Join(a[1] == "host")); break;
            case "player": Lobby(() => LabFusion.Lobby.AddPlayer(byte.Parse(a[1]), a[2], V(a, 3))); break;
            case "friendlyfire": Lobby(() => LabFusion.Lobby.FriendlyFire = a[1] == "on"); break;
            case "echo": Lobby(() => Console.WriteLine($"echoed {LabFusion.Lobby.Echo()} message(s)")); break;
            case "scene": Console.Write(Game.Describe()); break;
            default: Console.WriteLine("unknown command: " + a[0]); break;
        }
    }

    // LabFusion is only touched (and so only loaded) with --fusion
    static void Lobby(Action a)
    {
        if (_fusion) a();
        else Console.WriteLine("needs LabFusion (--fusion)");
    }

    /// <summary>
    /// NoInlining keeps the LabFusion reference out of Run's compiled body, so compiling Run never
    /// loads LabFusion.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] static bool InLobby() => LabFusion.Lobby.InLobby;
    [MethodImpl(MethodImplOptions.NoInlining)] static void LobbySpawn(string name, Vector3 at) => LabFusion.Lobby.Spawn(name, at);
}
