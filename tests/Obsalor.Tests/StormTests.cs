/*
 * Tests storm intensity taken from cloud layers. The storm layer is the cloud named with the
 * keyword, and its coverage at a point is ramped between CoverageMin and CoverageMax and scaled by
 * an optional per-layer weight; other bodies get nothing. Clouds rebuilds the editor with given
 * configs and default storm settings, At probes a point on a fresh body, and Unresolve makes the
 * storms look up the mod again.
 */
using System;
using System.Reflection;
using Obsalor;
using UnityEngine;
using Xunit;

public class StormTests
{
    /// <summary>
    /// Each cloud sits on Duna with its centre on the x axis and a radius of 100, so At(x) probes a
    /// point x from the centre of the cloud at 0.
    /// </summary>
    static string Cloud(string name, int x, string coverage) =>
        $"EVE_CLOUDS\n{{\nname = {name}\nbody = Duna\ncentre = {x}, 0, 0\nradius = 100\ncoverage = {coverage}\n}}\n";
    static string Layer(string body) => "OBSALOR_STORM_LAYER\n{\n" + body + "\n}\n";

    // The editor with these configs, the default storm settings and the layer weights read.
    static void Clouds(params string[] configs)
    {
        Host.Editor(configs);
        (ObsalorStorms.Enabled, ObsalorStorms.LayerKeyword, ObsalorStorms.CoverageMin, ObsalorStorms.CoverageMax) = (true, "dust", 0.2f, 0.75f);
        ObsalorStorms.LoadLayers();
    }

    static float At(int x, string body = "Duna")
    {
        CelestialBody b = new GameObject(body).AddComponent<CelestialBody>();
        b.bodyName = body;
        return ObsalorStorms.Intensity(b, new Vector3(x, 0f, 0f));
    }

    // The storms resolve the mod once per session; a test that switched them off resolves them anew.
    static void Unresolve()
    {
        FieldInfo state = typeof(ObsalorStorms).GetField("state", BindingFlags.NonPublic | BindingFlags.Static);
        state.SetValue(null, Enum.ToObject(state.FieldType, 0));
    }

    [Fact] // job 1
    public void MainMenuReadsSettingsStormConfigAndLayerWeights()
    {
        // Both settings nodes set the keyword and the shield flag, and the first node's values
        // win; its stormDustTime of 0 is read back as 1.
        Host.Editor("OBSALOR_SETTINGS\n{\ntiledShield = false\nstormDust = true\nstormLayerKeyword = sand\nstormCoverageMin = 0.2\nstormCoverageMax = 0.6\nstormDustTime = 0\n}",
            "OBSALOR_SETTINGS\n{\ntiledShield = true\nstormLayerKeyword = dust\n}",
            Cloud("Duna-sand", 0, "0.95"), Cloud("Duna-dust", 0, "1"), Layer("name = Duna-sand\nweight = 0.5"));
        // The bootstrap starts once per session: no other test enters the main menu.
        Host.Scene(GameScenes.MAINMENU);
        // coverage 0.95 * 0.5 at 50 m: (0.475 - 0.2) / (0.6 - 0.2) = 0.6875, times the weight
        Assert.Equal((false, "sand", 1f), (ObsalorSettings.TiledShield(), ObsalorStorms.LayerKeyword, ObsalorStorms.DustTime));
        Assert.Equal(0.34375f, At(50), 5);
    }

    [Fact] // job 15
    public void IntensityIsTheWeightedRampOfTheStormLayer()
    {
        Clouds(Cloud("Duna-dust", 0, "0.95"), Cloud("Duna-cirrus", 0, "1"), Layer("name = Duna-dust\nweight = 0.8"));
        // Cirrus lacks the keyword and is ignored. Dust gives 0.95 × 0.5 = 0.475 at 50; (0.475 -
        // 0.2) / (0.75 - 0.2) = 0.5, and times the weight 0.8 that gives 0.4.
        Assert.Equal(0.4f, At(50), 5);
    }

    [Fact]
    public void SplitLegacyPair()
    {
        // Name and value come back trimmed; an empty value, an empty name or null text gives false
        // and two nulls.
        foreach (var (text, name, value) in new[] { ("Big Dust  weight= 1.5 ", "Big Dust", "1.5"), ("Dust weight =", null, null), ("weight = 1", null, null), (null, null, null) })
        {
            bool split = ObsalorBootstrap.SplitLegacyPair(text, "weight", out string n, out string v);
            Assert.Equal((name != null, name, value), (split, n, v));
        }
    }

    [Fact]
    public void LayerWeightsCutKeepUnlistedReadTheLegacyLineAndSkipHalfFilledNodes()
    {
        Clouds(Cloud("a-dust", 0, "1"), Cloud("b-dust", 1000, "1"), Cloud("c-dust", 2000, "1"), Cloud("d-dust", 3000, "1"),
            Layer("name = A-DUST\nweight = 0"), Layer("name = c-dust weight = 0.5"), Layer("name = d-dust\nweight = 0.25"), Layer("name = d-dust\nweight = x"), Layer("name = d-dust"));
        // A-DUST matches a-dust regardless of case and cuts it to 0, and unlisted b keeps 1. The
        // one-line legacy node for c gives 0.5, and the later d nodes with a bad or missing weight
        // leave 0.25.
        Assert.Equal((0f, 1f, 0.5f, 0.25f), (At(0), At(1000), At(2000), At(3000)));
    }

    [Fact]
    public void CoverageRampClampsAndOtherBodiesHaveNoStorm()
    {
        Clouds(Cloud("Duna-dust", 0, "1"));
        Assert.Equal((1f, 0f, 0f), (At(10), At(85), At(0, "Eve")));
        ObsalorStorms.CoverageMax = 0.1f;
        // With CoverageMax below CoverageMin the ramp acts as a step: 75 from the centre gives 1,
        // and 85 gives 0.
        Assert.Equal((1f, 0f), (At(75), At(85)));
    }

    [Fact]
    public void AFailureInsideTheModSwitchesStormsOffAndAnAbsentModGivesZero()
    {
        Clouds(Cloud("Duna-dust", 0, "1"), "EVE_CLOUDS\n{\nname = broken-dust\n}");
        AssemblyLoader.LoadedAssembly eve = AssemblyLoader.loadedAssemblies.Find(a => a.assembly == typeof(Atmosphere.CloudsManager).Assembly);
        try
        {
            Assert.Equal(0f, At(0));
            // Loading good configs again does not switch the storms back on within the session.
            Clouds(Cloud("Duna-dust", 0, "1"));
            Assert.Equal(0f, At(0));

            AssemblyLoader.loadedAssemblies.Remove(eve);
            Unresolve();
            Assert.Equal(0f, At(0));
        }
        finally
        {
            if (!AssemblyLoader.loadedAssemblies.Contains(eve)) AssemblyLoader.loadedAssemblies.Add(eve);
            Unresolve();
        }
        // With the assembly back and the state reset, the same cloud gives full intensity again.
        Assert.Equal(1f, At(0));
    }
}
