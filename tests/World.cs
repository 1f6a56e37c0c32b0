using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Boots the host as examples/Host does: the loader once per run, then a new world.</summary>
public static class World
{
    public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "plugins-tests-" + Environment.ProcessId);

    public static GameHost Load(string language = "English")
    {
        GameHost.StartLoader(ConfigPath, Assembly.Load("DalmeRia"), Assembly.Load("SteamBoatMod"));
        Debug.Echo = false;
        return GameHost.LoadWorld(language, new Vector3(0f, 0f, -5f));
    }
}
