using Obsalor;
using Xunit;

public class PresetTests
{
    [Fact]
    public void ApplyPresetSetsBuiltInAndUserValues()
    {
        Host.Editor();
        ObsalorUserPresets.Save(new ObsalorBurnStyle { name = "Mine", sootR = 0.3f, bleach = 0.7f, tileFan = 2f });
        ModuleObsalorBurn m = Host.Part();

        m.ApplyPreset("Metal");
        Assert.Equal(("Metal", 0.6f, false), (m.presetName, m.temperIntensity, m.matte));

        m.ApplyPreset(ObsalorKeys.UserPresetKey("Mine"));
        Assert.Equal(("User:Mine", 0.3f, 0.7f, 2f), (m.presetName, m.sootR, m.bleach, m.tileFan));
    }
}
