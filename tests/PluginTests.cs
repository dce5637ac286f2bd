using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

public class PluginTests : Harness
{
    [Fact]
    public void LoadWritesEverySettingPatchesAndLogsTheVersion()
    {
        Load();
        var text = File.ReadAllText(ConfigFile);
        foreach (var key in new[] { "Enabled", "Diagnostics", "Language", "ReloadSeconds", "AimedRangeBonus", "WeaponRollDegrees", "ClimbSpeed", "DescentSpeed", "RopeOverride", "BindingRevision" })
            Assert.Contains("\n" + key + " = ", text);
        Assert.Contains("## HUD language: Auto uses the game language", text);
        Assert.Contains(typeof(Player).GetMethod("SetControls"), Harmony.GetAllPatchedMethods());
        Assert.Contains("[Info: CysaNo TEST] CysaNo TEST 0.1.8; game 0.0 (stand-in); Unity ", Log.ToString());
    }
}
