/*
 * Drives the vessel and preview windows through the Host helpers, imported statically so Editor,
 * Part, Menu, Click, Mouse, Screen and Scene read as plain calls. Open builds the editor with one
 * ModuleObsalorBurn part per config text and opens the vessel window from the first part's menu.
 * Each case then clicks buttons and moves the mouse, and checks both the module fields and the
 * window text that Screen returns. A mouse over a window must add its input lock, leaving must
 * remove it, and a scene change must close the windows.
 */
using System.Linq;
using Obsalor;
using UnityEngine;
using Xunit;
using static Host;

public class WindowTests
{
    // The editor with a part for each field text, and the vessel window opened from the first part's menu.
    static ModuleObsalorBurn[] Open(params string[] fields)
    {
        Editor();
        ModuleObsalorBurn[] m = fields.Select(f => Part(f)).ToArray();
        // The window is opened from a part's menu, so at least one field text must be given.
        Menu(m[0].part, "OpenVesselWindow");
        return m;
    }

    [Fact] // job 3
    public void VesselWindowCountsThePartsLocksInputClosesAndHidesOutsideTheEditor()
    {
        Open("defaultPreset = Metal");
        Assert.Contains(P + "Preset_Metal (1 parts)", Screen("Vessel_Title"));
        Part();
        // The title recounts parts only after a 0.3 s frame. It then shows Mixed, since the new
        // part has no matching preset.
        PlayerLoop.Frame(0.3f);
        Assert.Contains(P + "Vessel_Mixed (2 parts)", Screen("Vessel_Title"));
        // No part uses the Tiles preset, so the tile shield row is absent.
        Assert.DoesNotContain(P + "TileShield", Screen("Vessel_Title"));

        Mouse(600, 130);
        Assert.True(InputLockManager.lockStack.ContainsKey("ObsalorVesselWindow"));
        Mouse(0, 0);
        Assert.False(InputLockManager.lockStack.ContainsKey("ObsalorVesselWindow"));

        Click(P + "Win_Close");
        Assert.Null(Screen("Vessel_Title"));

        Part part = EditorLogic.fetch.ship.parts[0];
        EditorLogic.fetch.ship.parts.Clear();
        // With the ship's part list emptied, the reopened window still shows, titled as empty.
        Menu(part, "OpenVesselWindow");
        Mouse(600, 130);
        Assert.Contains(P + "Vessel_Empty", Screen("Vessel_Title"));

        Scene(GameScenes.SPACECENTER);
        Scene(GameScenes.EDITOR);
        // Leaving the editor and returning must not bring back the window or its lock.
        Assert.Equal((null, false), (Screen("Vessel_Title"), InputLockManager.lockStack.ContainsKey("ObsalorVesselWindow")));
    }

    [Fact] // job 4
    public void PresetButtonAppliesToEveryPartWithStatusAndMark()
    {
        ModuleObsalorBurn[] m = Open("", "defaultPreset = Paint");
        Click(P + "Preset_Metal");
        // The preset is applied on the next frame. After that both parts carry Metal's values and
        // its button is marked with [> ].
        PlayerLoop.Frame();
        Assert.Equal(("Metal", "Metal", 0.6f), (m[0].presetName, m[1].presetName, m[1].temperIntensity));
        Assert.Contains("[> " + P + "Preset_Metal]", Screen("Vessel_Title"));
        Assert.Contains(P + "Preset_Metal applied to 2", Screen("Vessel_Title"));
    }

    [Fact] // job 5
    public void ShieldPickRepaintsOnlyTheTilesParts()
    {
        ModuleObsalorBurn[] m = Open("defaultPreset = Tiles", "defaultPreset = Metal");
        // The current shield is marked with [* *].
        Assert.Contains("[*" + P + "Shield_Flight15*]", Screen("Vessel_Title"));
        Click(P + "Shield_Flight50");
        // Only the part on the Tiles preset takes Flight50 and its leak; the Metal part keeps
        // Flight15.
        Assert.Equal(("Flight50", 0.35f, "Flight15", 0.16f), (m[0].tileShield, m[0].tileLeak, m[1].tileShield, m[1].tileLeak));
    }

    [Fact] // job 6
    public void TriggerPickSetsEveryPart()
    {
        ModuleObsalorBurn[] m = Open("", "");
        Click(P + "Affected_Engines");
        Assert.Equal(("Engines", "Engines"), (m[0].affectedBy, m[1].affectedBy));
    }

    [Fact] // job 7
    public void UserPresetsAreListedAndApplied()
    {
        ModuleObsalorBurn[] m = Open("", "");
        ObsalorUserPresets.Save(new ObsalorBurnStyle { name = "Mine", bleach = 0.7f });
        // The saved preset appears as a button under its own name. It is applied to every part,
        // with the User: prefix in presetName.
        Click("Mine");
        Assert.Equal(("User:Mine", 0.7f, 0.7f), (m[0].presetName, m[0].bleach, m[1].bleach));
    }

    [Fact] // job 12
    public void PreviewWindowPadSlidersCountsLockHideAndSceneChange()
    {
        ModuleObsalorBurn[] m = Open("", "");
        // A part affected by None is counted as skipped by the preview.
        m[1].affectedBy = "None";
        Click(P + "PreviewShow");
        // The preview window stays open after the vessel window closes.
        Click(P + "Win_Close");
        string title = P + "Preview_Title";
        // A press at (40, 0) on the pad gives incidence 90 and roll 90.
        PlayerLoop.Press(new Vector2(40f, 0f));
        PlayerLoop.Slide(title, 1, 0.333f);
        PlayerLoop.Slide(title, 2, 463f);
        PlayerLoop.Slide(title, 3, 0.62f);
        PlayerLoop.Frame();
        // Slider values are snapped: 0.333 to 0.33, 463 to 460 and 0.62 to 0.6.
        Assert.Equal((90f, 90f, 0.33f, 460f, 0.6f), (ObsalorPreview.Incidence, ObsalorPreview.Roll, ObsalorPreview.Burn, ObsalorPreview.Temperature, ObsalorPreview.Stability));
        Assert.Contains("1 shown\n1 skipped", Screen("Preview_Title"));

        Mouse(930, 130);
        Assert.True(InputLockManager.lockStack.ContainsKey("ObsalorPreviewWindow"));
        Click(P + "PreviewHide");
        PlayerLoop.Frame();
        Assert.Equal((false, null, false), (ObsalorPreview.Active, Screen("Preview_Title"), InputLockManager.lockStack.ContainsKey("ObsalorPreviewWindow")));

        ObsalorPreview.Toggle();
        PlayerLoop.Frame();
        Assert.NotNull(Screen("Preview_Title"));
        Scene(GameScenes.SPACECENTER);
        Assert.Equal((false, null), (ObsalorPreview.Active, Screen("Preview_Title")));
    }

    [Fact]
    public void PadSnapsToFiveDegreesClampsAtTheRimAndKeepsRollNearTheCentre()
    {
        Editor();
        Part();
        ObsalorPreview.Toggle();
        PlayerLoop.Frame();
        // (80, 80) lies past the rim, so incidence clamps to 180 at roll 45. (0, -60) gives 140 at
        // roll 180. (2, 2) snaps to 5 and keeps the previous roll of 180.
        foreach (var (x, y, incidence, roll) in new[] { (80f, 80f, 180f, 45f), (0f, -60f, 140f, 180f), (2f, 2f, 5f, 180f) })
        {
            PlayerLoop.Press(new Vector2(x, y));
            PlayerLoop.Frame();
            Assert.Equal((incidence, roll), (ObsalorPreview.Incidence, ObsalorPreview.Roll));
        }
    }
}
