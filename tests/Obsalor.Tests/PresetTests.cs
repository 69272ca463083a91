/*
 * Tests the burn module's presets in the editor. A new part takes its config's default preset and
 * keeps a later choice through attach, detach and delete events. ApplyPreset reads built-in, user
 * and shield-dependent tile values and ignores keys it does not know. The vessel-wide helpers copy
 * one part's look to the others and report how many parts they changed, and the last test pins the
 * values BurnParams starts from.
 */
using Obsalor;
using UnityEngine;
using Xunit;

public class PresetTests
{
    [Fact] // job 2
    public void EditorGivesOnlyNewPartsTheirDesignersPreset()
    {
        Host.Editor();
        ModuleObsalorBurn m = Host.Part("defaultPreset = Foil");
        Assert.Equal(("Foil", 0.8f, 6f), (m.presetName, m.temperIntensity, m.noiseScale));

        m.ApplyPreset("Paint");
        // None of these editor events may re-apply the default, so the Paint chosen by hand
        // survives all three.
        foreach (ConstructionEventType e in new[] { ConstructionEventType.PartAttached, ConstructionEventType.PartDetached, ConstructionEventType.PartDeleted })
            GameEvents.onEditorPartEvent.Fire(e, m.part);
        Assert.Equal("Paint", m.presetName);
    }

    [Fact]
    public void ApplyPresetSetsBuiltInUserAndShieldWearAndIgnoresUnknownKeys()
    {
        Host.Editor();
        ObsalorUserPresets.Save(new ObsalorBurnStyle { name = "Mine", sootR = 0.3f, bleach = 0.7f, tileFan = 2f });
        ModuleObsalorBurn m = Host.Part();

        m.ApplyPreset("Metal");
        Assert.Equal(("Metal", 0.6f, false), (m.presetName, m.temperIntensity, m.matte));

        // The key built from the lower-case name still finds the preset saved as Mine and takes
        // its soot, bleach and fan values.
        m.ApplyPreset(ObsalorKeys.UserPresetKey("mine"));
        Assert.Equal(("User:mine", 0.3f, 0.7f, 2f), (m.presetName, m.sootR, m.bleach, m.tileFan));

        m.tileShield = "Flight50";
        m.ApplyPreset("Tiles");
        // The tile wear follows the part's tileShield: Flight50 gives heavy leak, breakage and
        // edge wear, and New gives almost none.
        Assert.Equal((1f, 0.35f, 0.05f, 1.8f), (m.pattern, m.tileLeak, m.tileBroken, m.tileEdgeWear));
        m.tileShield = "New";
        m.ApplyPreset("Tiles");
        Assert.Equal((0.04f, 0f, 0.3f), (m.tileLeak, m.tileBroken, m.tileEdgeWear));

        // A built-in name in the wrong case, an unknown user and null each leave every value from
        // the last Tiles call in place.
        foreach (string key in new[] { "metal", "User:Nobody", null })
        {
            m.ApplyPreset(key);
            Assert.Equal(("Tiles", 0.04f, 1f), (m.presetName, m.tileLeak, m.pattern));
        }
    }

    [Fact] // job 11
    public void CopyFromCopiesOnePartToTheOthers()
    {
        Host.Editor();
        ModuleObsalorBurn a = Host.Part("defaultPreset = Foil"), b = Host.Part(), c = Host.Part("defaultPreset = Tiles");
        a.tileShield = "New";
        a.sootR = 0.5f;

        // Two is the number of other parts changed: c loses its Tiles pattern and takes Foil's
        // look along with a's shield and soot.
        Assert.Equal(2, ObsalorVesselStyle.CopyFrom(a));
        Assert.Equal(("Foil", "New", 0.5f, 0.8f, 0f), (c.presetName, c.tileShield, c.sootR, b.temperIntensity, c.pattern));
    }

    [Fact]
    public void ShipModifiedOnlyWhenAPartWasTouched()
    {
        Host.Editor();
        Host.Part();
        int fired = 0;
        EventData<ShipConstruct>.OnEvent count = s => fired++;
        GameEvents.onEditorShipModified.Add(count);

        // A call that changes no part returns 0 and fires no ship-modified event, while one that
        // changes a part fires it once.
        Assert.Equal((0, 0), (ObsalorVesselStyle.ApplyShield("New"), fired));
        Assert.Equal((1, 1), (ObsalorVesselStyle.ApplyAffected("None"), fired));
        GameEvents.onEditorShipModified.Remove(count);
    }

    [Fact] // job 19
    public void BurnParamsDefaults()
    {
        BurnParams p = BurnParams.Defaults();
        Assert.Equal((Vector3.down, 1f, 1.2f, 2f, 1.4f, 1.6f, 3f, new Color(0.06f, 0.055f, 0.05f, 1f)),
            (p.WorldFlowDir, p.TemperGain, p.DirPower, p.Spread, p.Wrap, p.Sharpness, p.NoiseScale, p.DepositColor));
        Assert.Equal((1f, 1f, Vector3.down, 1f, 1f, 1f, false, false),
            (p.PartToPattern[2, 2], p.SpotRadius, p.SpotFlowPart, p.SpotStretch, p.SootGain, p.Matte, p.SpotEnabled, p.UseEnvelope));
        Assert.Equal((0.25f, 0.16f, 0.01f, 1.5f, 6f, 1f, 0f), (p.TileSize, p.TileLeak, p.TileBroken, p.TileLength, p.TileFan, p.TileEdgeWear, p.TileStyle));
    }
}
