using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Game;
using HarmonyLib;
using HextechAugments;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide: the plug-in is loaded once and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the game through stubs/Game's world, as a player would with typed commands.
/// </summary>
static class Play
{
    public static readonly string Dir = Path.GetDirectoryName(typeof(AugmentCatalog).Assembly.Location);
    public static readonly string Shipped = File.ReadAllText(Path.Combine(Dir, "augments.json"));
    public static readonly string Home = Directory.CreateTempSubdirectory("hextech").FullName;
    static World world;

    public static World World
    {
        get
        {
            if (world != null) return world;
            Directory.SetCurrentDirectory(Home);
            Catalog(Shipped);
            world = new World();
            return world;
        }
    }

    public static HexState State => HexStates.Get(World.master);

    public static void Catalog(string json)
    {
        File.WriteAllText(Path.Combine(Dir, "augments.json"), json);
    }

    /// <summary>A catalog entry named by its id; single quotes stand for double ones.</summary>
    public static string Item(string id, string tier, string fx = "", string more = "")
    {
        return ("{'id':'" + id + "','name':'" + id + "','tier':'" + tier + "','desc':'desc " + id + "','impl':true" + more + ",'fx':{" + fx + "}}").Replace('\'', '"');
    }

    /// <summary>Loads a catalog of just these items (the shipped one when none).</summary>
    public static void Load(params string[] items)
    {
        Catalog(items.Length == 0 ? Shipped : "{\"items\":[" + string.Join(",", items) + "]}");
        AugmentCatalog.Load();
    }

    /// <summary>A new run with a catalog of just these items, one frame in.</summary>
    public static World Run(params string[] items)
    {
        var w = World;
        Load(items);
        Do("run", "wait 0.03");
        return w;
    }

    public static string Do(params string[] commands)
    {
        return Capture(() => { foreach (var c in commands) World.Command(c); });
    }

    /// <summary>What the action prints: chat and log lines.</summary>
    public static string Capture(Action action)
    {
        var old = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(old);
        }
        return text.ToString();
    }

    public static bool Shows(string text) { return GUI.records.Any(r => r.text == text); }

    /// <summary>The names on the cards that the screen shows.</summary>
    public static string[] Cards()
    {
        return GUI.records.Where(r => r.kind == "label" && r.rect.height == 38f && r.rect.width == 292f).Select(r => r.text).ToArray();
    }

    /// <summary>A click (or with "mouse", a hover) at the middle of what was drawn.</summary>
    public static string ClickAt(GUIRecord r, string verb = "click")
    {
        var c = r.rect.center;
        return Do(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", verb, c.x, c.y));
    }

    public static string Click(string text) { return ClickAt(GUI.records.Last(r => r.text == text)); }

    /// <summary>Waits for the cards to flip, then clicks the named one.</summary>
    public static string Pick(string name)
    {
        Do("wait 1");
        return Click(name);
    }

    /// <summary>A run whose opening pick takes the named item.</summary>
    public static World Own(string name, params string[] items)
    {
        var w = Run(items);
        Do("wait 10");
        Pick(name);
        return w;
    }

    /// <summary>Unloads the plug-in's run and patches, so the next use loads it again.</summary>
    public static void Reload()
    {
        Do("end");
        new Harmony(HextechPlugin.PluginGuid).UnpatchAll(HextechPlugin.PluginGuid);
        world = null;
    }

    /// <summary>stubs/Game as its own process in a new game folder.</summary>
    public static string Start(string input, string catalog, string config)
    {
        var dir = Directory.CreateTempSubdirectory("hextech-game").FullName;
        foreach (var f in new[] { "Game.dll", "Game.runtimeconfig.json", "Game.deps.json", "HextechAugments.dll", "Stubs.dll", "0Harmony.dll" })
            File.Copy(Path.Combine(Dir, f), Path.Combine(dir, f));
        if (catalog != null) File.WriteAllText(Path.Combine(dir, "augments.json"), catalog);
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", HextechPlugin.PluginGuid + ".cfg"), config);
        }
        var p = Process.Start(new ProcessStartInfo("dotnet", "Game.dll") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
