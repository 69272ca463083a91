/*
 * Checks ObsalorTiledShield against the ablative decal module. It covers finding the decal and its
 * tile renderers, Drive hiding the streaks child and restyling tile materials while the burn is
 * on, and restoring both when it is off. Each case builds a part through the Decal helper and
 * keeps one DecalState across Drive calls, since that state carries the captured spec and the
 * count between sweeps.
 */
using System.Collections.Generic;
using AblatorDecals;
using Obsalor;
using UnityEngine;
using Xunit;
using static Obsalor.ObsalorTiledShield;

public class TiledShieldTests
{
    // A part with PTH's decal and these other modules, its tiles laid by the decal's Start.
    static (ModuleAblativeDecal, List<Renderer>) Decal(string decal = "", params string[] modules)
    {
        // Host.Add takes one config text per extra module. The frame lets the decal's Start lay
        // its tiles before CollectTiles reads them.
        Part part = Host.Add(modules);
        part.AddModule(ConfigNode.Parse("MODULE\n{\nname = ModuleAblativeDecal\n" + decal + "\n}"));
        PlayerLoop.Frame();
        var tiles = new List<Renderer>();
        CollectTiles(DecalOf(part), tiles);
        return ((ModuleAblativeDecal)DecalOf(part), tiles);
    }

    /// <summary>
    /// Reads forceRenderingOff on the child named AblativeDecalStreaks, the flag Drive sets to hide
    /// the streaks.
    /// </summary>
    static bool Hidden(Renderer tiles) => tiles.transform.Find("AblativeDecalStreaks").GetComponent<Renderer>().forceRenderingOff;

    [Fact] // job 16
    public void FindsTheDecalTilesAndCutsThenRestoresItsBurn()
    {
        Host.Editor();
        // A part without the decal module gives null.
        Assert.Null(DecalOf(Host.Part().part));
        var (decal, tiles) = Decal("", "name = ModuleAblativeDecalFinish");
        Assert.Equal((2, true), (tiles.Count, IsTileRenderer(tiles[0])));

        var state = new DecalState();
        // Turning on hides both streak renderers and hides the weathering field in the editor. It
        // also sets the tint, spec, smoothness and metal on the tile material.
        Drive(decal, state, true);
        Material m = tiles[1].sharedMaterials[0];
        Assert.Equal((true, true, false, new Color(0.42f, 0.43f, 0.45f), new Color(0.3f, 0.3f, 0.3f), 1f, 1f),
            (Hidden(tiles[0]), Hidden(tiles[1]), decal.Fields["weathering"].guiActiveEditor, m.GetColor("_Color"), m.GetColor("_SpecColor"), m.GetFloat("_Smoothness"), m.GetFloat("_Metal")));
        Drive(decal, state, false);
        Assert.Equal((false, false, true), (Hidden(tiles[0]), Hidden(tiles[1]), decal.Fields["weathering"].guiActiveEditor));
    }

    [Fact]
    public void DriveSweepsEverySixteenthCallAndKeepsTheSpecCapturedBeforeOverwrite()
    {
        Host.Editor();
        var (decal, tiles) = Decal();
        Renderer streaks = tiles[0].transform.Find("AblativeDecalStreaks").GetComponent<Renderer>();
        var state = new DecalState();
        // The first call, with the burn off, sets up the state before the spec is changed.
        Drive(decal, state, false);

        decal.specColor = new Vector3(0.1f, 0.2f, 0.3f);
        // The spec set just before this call is the one captured and later restored.
        Drive(decal, state, true);
        // PTH shows its streaks and resets its material again: the next call sweeps, then every sixteenth.
        decal.specColor = Vector3.one;
        tiles[0].sharedMaterials[0].SetFloat("_Smoothness", 0.4f);
        streaks.forceRenderingOff = false;
        Drive(decal, state, true);
        Assert.True(streaks.forceRenderingOff);
        streaks.forceRenderingOff = false;
        // Fifteen calls after the sweep leave the streaks showing, so the sixteenth is the next to
        // sweep.
        for (int i = 0; i < 15; i++) Drive(decal, state, true);
        Assert.False(streaks.forceRenderingOff);
        Drive(decal, state, true);
        // The sweep writes back the spec captured earlier, not the Vector3.one that overwrote it.
        Assert.Equal((true, new Color(0.1f, 0.2f, 0.3f)), (streaks.forceRenderingOff, tiles[0].sharedMaterials[0].GetColor("_SpecColor")));
    }

    [Fact]
    public void FallbackTintFollowsShaderFinishAndPattern()
    {
        Host.Editor();
        // Each row gives the decal config, the finish config, a shader to swap in (empty for none)
        // and the tint expected on the first tile. The Gold finish and the swapped shader both
        // leave white.
        foreach (var (decal, finish, shader, tint) in new[] {
            ("pattern = Square", "finish = Black", "", new Color(0.56f, 0.57f, 0.59f)),
            ("", "finish = ceramic", "", new Color(0.48f, 0.49f, 0.52f)),
            ("", "finish = Gold", "", Color.white),
            ("", "finish = Black", "KSP/Diffuse", Color.white) })
        {
            var (d, tiles) = Decal(decal, "name = ModuleAblativeDecalFinish\n" + finish);
            Material m = tiles[0].sharedMaterials[0];
            // Swapping the shader before Drive shows that the tint depends on the material's
            // shader, not only on finish and pattern.
            if (shader != "") m.shader = Shader.Find(shader);
            Drive(d, new DecalState(), true);
            Assert.Equal(tint, m.GetColor("_Color"));
        }
    }
}
