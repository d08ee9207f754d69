using System;
using System.IO;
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
    protected GameObject PluginObject;

    protected PluginFixture()
    {
        BepInEx.Paths.ConfigPath = ConfigPath;
        Console.SetOut(Output);
    }

    protected Plugin LoadPlugin()
    {
        PluginObject = new GameObject("BepInEx_Manager");
        return PluginObject.AddComponent<Plugin>();
    }

    public virtual void Dispose()
    {
        UnityEngine.Object.Destroy(PluginObject);
        Console.SetOut(console);
        Directory.Delete(ConfigPath, true);
    }
}
