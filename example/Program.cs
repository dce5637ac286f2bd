/*
 * Runs the plug-in without the game. It builds the World, loads CysaNo.Plugin through Chainloader,
 * then reads a key script line by line. A line starting with look, teleport, die, unequip, menu or
 * plugin changes state at once. Any other line is a duration in seconds followed by button and key
 * names, which are held for that many 20 ms frames of Engine.Frame. The HUD text is printed
 * whenever it changes, and after every line a status line is printed; at the end the player and
 * plug-in objects are destroyed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>Loads the plug-in into the example world and plays a key script, 50 frames a second:
/// `dotnet run --project example -- [script]`.</summary>
static class Program
{
    const string BuiltIn = @"# aim at the cliff, fire, climb, release
1
look 0 15
1 Block
0.1 Block Attack
1 Block
2.5 Jump
1 SecondaryAttack
1
";
    static readonly string[] Buttons = { "Attack", "Block", "Use", "SecondaryAttack", "Jump" };

    static void Main(string[] args)
    {
        var world = World.Build();
        var plugin = Chainloader.Load(typeof(CysaNo.Plugin));
        var player = world.Player;
        string hud = null;
        var script = args.Length > 0 ? File.ReadAllText(args[0]) : BuiltIn;
        foreach (var raw in script.Split('\n'))
        {
            // Everything after a '#' is dropped and blank lines are skipped, so the built-in
            // script's first line does nothing.
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Parses word i with the invariant culture, so "0.1" reads the same in every locale; a
            // line with too few words throws here.
            float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                case "look":
                    // The yaw in degrees turns about up and the pitch about right, negated so that
                    // a positive pitch looks upward: "look 0 15" turns forward (0, 0, 1) into
                    // about (0, 0.26, 0.97).
                    player.m_lookDir = Quaternion.AngleAxis(F(1), Vector3.up) * Quaternion.AngleAxis(-F(2), Vector3.right) * Vector3.forward;
                    break;
                case "teleport": player.TeleportTo(new Vector3(F(1), F(2), F(3)), player.transform.rotation, false); break;
                case "die": player.OnDeath(); break;
                case "unequip": player.m_leftItem = null; break;
                case "menu": world.Controller.m_menuOpen = words[1] == "on"; break;
                // Another loaded plug-in, by GUID and name.
                case "plugin": Chainloader.PluginInfos[words[1]] = new PluginInfo { Metadata = new BepInPlugin(words[1], string.Join(" ", words.Skip(2)), "1.0") }; break;
                default:
                    // Both held sets are cleared first, so each timed line replaces the previous
                    // inputs, and a line holding only a number releases everything.
                    ZInput.Held.Clear(); UnityEngine.Input.Held.Clear();
                    foreach (var name in words.Skip(1))
                        if (Buttons.Contains(name) || name.StartsWith("Joy")) ZInput.Held.Add(name);
                        else UnityEngine.Input.Held.Add(Enum.Parse<KeyCode>(name));
                    // Seconds become frames at 50 a second, rounded: 0.1 gives 5 frames and 2.5
                    // gives 125, while zero or a negative duration runs none.
                    for (int frames = (int)Math.Round(F(0) * 50f); frames > 0; frames--)
                    {
                        Engine.Frame(.02f);
                        var drawn = string.Join(" | ", GUI.Drawn.Select(d => $"{d.text} ({d.color})"));
                        // hud keeps the last printed text across script lines, so an unchanged HUD
                        // is never printed twice.
                        if (drawn != hud) Console.WriteLine($"t={Time.time:F2} HUD: {(drawn.Length > 0 ? drawn : "(none)")}");
                        hud = drawn;
                    }
                    break;
            }
            var anchor = GrapplingPoint.m_localGrappler;
            // The player, body and anchor are tested through Object's bool conversion, so a
            // destroyed or missing one prints zeros or "none" instead of throwing.
            var body = player ? player.GetComponent<Rigidbody>() : null;
            Console.WriteLine($"> {line}: t={Time.time:F2} pos={(player ? player.transform.position : Vector3.zero)} vel={(body ? body.linearVelocity : Vector3.zero)} stamina={(player ? player.m_stamina : 0f):F1} "
                + $"anchor={(anchor ? anchor.transform.position.ToString() : "none")} rope={(anchor ? anchor.GetComponent<LineRenderer>().positionCount : 0)} points");
        }
        UnityEngine.Object.Destroy(player.gameObject);
        UnityEngine.Object.Destroy(plugin.gameObject);
    }
}
