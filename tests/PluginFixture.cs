using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneNex.Tests;

/// <summary>
/// A fresh BepInEx config folder and a captured console for each test; whatever the test loaded
/// is destroyed afterwards, as the game does when it closes.
/// </summary>
public abstract class PluginFixture : IDisposable
{
    private readonly TextWriter console = Console.Out;
    protected readonly StringWriter Output = new StringWriter();
    protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "RenneNex.Tests", Guid.NewGuid().ToString("N"));
    protected readonly Host Host = new Host();
    protected GameObject PluginObject;

    protected PluginFixture()
    {
        BepInEx.Paths.ConfigPath = ConfigPath;
        Console.SetOut(Output);
        MessageHud.m_shown.Clear();
    }

    protected Plugin LoadPlugin()
    {
        PluginObject = new GameObject("BepInEx_Manager");
        return PluginObject.AddComponent<Plugin>();
    }

    /// <summary>
    /// Writes a file under the config folder before the plugin starts.
    /// </summary>
    protected void WriteConfig(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(ConfigPath, file)));
        File.WriteAllText(Path.Combine(ConfigPath, file), text);
    }

    /// <summary>
    /// A settings package as Jotunn lays it out: a byte, a count, then file, section, key and value.
    /// </summary>
    internal static ZPackage Settings(params (string File, string Section, string Key, string Value)[] entries)
    {
        var package = new ZPackage();
        package.Write((byte)0);
        package.Write(entries.Length);
        foreach (var entry in entries)
            foreach (string part in new[] { entry.File, entry.Section, entry.Key, entry.Value })
                package.Write(part);
        return package;
    }

    protected int InInventory(string prefab) => Host.Player.GetInventory().GetAllItems().Where(item => item.m_dropPrefab.name == prefab).Sum(item => item.m_stack);
    protected int OnGround(string prefab) => ItemDrop.s_instances.Where(drop => drop.m_itemData.m_dropPrefab.name == prefab).Sum(drop => drop.m_itemData.m_stack);

    public virtual void Dispose()
    {
        Host.Quit();
        UnityEngine.Object.Destroy(PluginObject);
        foreach (var drop in ItemDrop.s_instances.ToArray())
            UnityEngine.Object.Destroy(drop.gameObject);
        Console.SetOut(console);
        if (Directory.Exists(ConfigPath))
            Directory.Delete(ConfigPath, true);
    }
}
