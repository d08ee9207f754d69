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

    protected int InInventory(string prefab) => Host.Player.GetInventory().GetAllItems().Where(item => item.m_dropPrefab.name == prefab).Sum(item => item.m_stack);
    protected int OnGround(string prefab) => ItemDrop.s_instances.Where(drop => drop.m_itemData.m_dropPrefab.name == prefab).Sum(drop => drop.m_itemData.m_stack);

    public virtual void Dispose()
    {
        Host.Quit();
        UnityEngine.Object.Destroy(PluginObject);
        foreach (var drop in ItemDrop.s_instances.ToArray())
            UnityEngine.Object.Destroy(drop.gameObject);
        Console.SetOut(console);
        Directory.Delete(ConfigPath, true);
    }
}
