using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CysaNo;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh example world with the plug-in loaded as the loader stand-in loads it, its log
/// captured, and frames played with buttons held.</summary>
public class Harness : IDisposable
{
    protected readonly StringWriter Log = new StringWriter();
    readonly TextWriter console = Console.Out;
    protected World W;
    protected Plugin Plugin;
    protected readonly string ConfigFile;

    public Harness()
    {
        Engine.Reset();
        ZInput.Held.Clear();
        Chainloader.PluginInfos.Clear();
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "cysano-tests", Guid.NewGuid().ToString("N"));
        ConfigFile = Path.Combine(Paths.ConfigPath, "CysaNo.cfg");
        Console.SetOut(Log);
    }

    /// <summary>Writes the config lines first, when given, then builds the world and loads.</summary>
    protected void Load(params string[] config)
    {
        if (config.Length > 0) { Directory.CreateDirectory(Paths.ConfigPath); File.WriteAllLines(ConfigFile, config); }
        W = World.Build();
        Plugin = (Plugin)Chainloader.Load(typeof(Plugin));
    }

    internal GrappleSession Session => Plugin.Session;
    internal Settings Options => Plugin.Options;
    protected Rigidbody Body => W.Player.GetComponent<Rigidbody>();
    protected string Hud => string.Join(" | ", GUI.Drawn.Select(d => d.text));
    protected static int Count<T>() => GameObject.all.Count(g => g.InScene && g.GetComponent<T>() != null);
    protected void Look(float yaw, float pitch) => W.Player.m_lookDir = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(-pitch, Vector3.right) * Vector3.forward;

    /// <summary>Plays frames of 0.02 s with these buttons (or keys) held.</summary>
    protected void Run(float seconds, params string[] held)
    {
        ZInput.Held.Clear(); UnityEngine.Input.Held.Clear();
        foreach (var name in held)
            if (Enum.TryParse<KeyCode>(name, out var key)) UnityEngine.Input.Held.Add(key); else ZInput.Held.Add(name);
        for (int i = (int)Math.Round(seconds * 50f); i > 0; i--) Engine.Frame(.02f);
    }

    public void Dispose()
    {
        Engine.Reset();
        Console.SetOut(console);
        if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
    }
}
