/*
 * Loads the world, then checks that the DalmeRia.Launch plugin is among the host's plugins and
 * that its .cfg file holds the Debug audio-routing setting, set to False.
 */
using System.IO;
using System.Linq;
using Xunit;

public class LoaderTests
{
    [Fact]
    public void LoaderStartsLorviRiaWhichWritesItsConfig()
    {
        World.Load();
        Assert.Contains(GameHost.Plugins, p => p is DalmeRia.Launch);
        string cfg = File.ReadAllText(Path.Combine(World.ConfigPath, DalmeRia.Launch.PluginGUID + ".cfg"));
        Assert.Contains("[Debug]", cfg);
        Assert.Contains("EnableAudioRoutingDebugLogging = False", cfg);
    }
}
