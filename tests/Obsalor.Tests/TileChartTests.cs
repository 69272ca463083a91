/*
 * Checks how ObsalorTileChart builds a chart from a mesh of separate square tiles. For returns
 * null until a 0.4 s frame has passed, then gives the built chart, and later calls return the same
 * instance. The Tiles helper makes the input meshes, and PlayerLoop.Frame advances the clock that
 * the debounce waits on. Other cases cover the three-tile minimum, a rebuild after the mesh
 * changes, and freeing on a scene change.
 */
using System.Linq;
using Obsalor;
using UnityEngine;
using Xunit;

public class TileChartTests
{
    // n separate square tiles of side 0.2 * size, four to a row at a pitch of 0.25 * size, each with its own uv.
    static Mesh Tiles(int n, float size = 1f)
    {
        var v = new Vector3[4 * n];
        // Vertex i belongs to tile i / 4, in column i / 4 % 4 and row i / 16. Corner i % 4 walks
        // (0,0), (0.2,0), (0.2,0.2), (0,0.2), so i = 5 lands at (0.45, 0) times size.
        for (int i = 0; i < v.Length; i++)
            v[i] = size * new Vector3(i / 4 % 4 * 0.25f + (i % 4 == 1 || i % 4 == 2 ? 0.2f : 0f), i / 16 * 0.25f + (i % 4 > 1 ? 0.2f : 0f), 0f);
        // Each uv is the vertex's x and y, and tile t gets triangles 4t+0,1,2 and 4t+0,2,3 over
        // only its own four vertices.
        return new Mesh { vertices = v, uv = v.Select(p => (Vector2)p).ToArray(), triangles = Enumerable.Range(0, n).SelectMany(t => new[] { 0, 1, 2, 0, 2, 3 }.Select(c => 4 * t + c)).ToArray() };
    }

    [Fact] // job 17
    public void ChartOfATileMeshIsBuiltAfterTheDebounceAndCached()
    {
        Host.Editor();
        Mesh mesh = Tiles(16);
        Assert.Null(ObsalorTileChart.For(mesh, Vector3.forward));
        PlayerLoop.Frame(0.4f);
        ObsalorTileChart chart = ObsalorTileChart.For(mesh, Vector3.forward);
        Assert.Equal((16, 1, 324, 324, 162), (chart.Tiles, chart.Sheets, chart.Base.width, chart.Base.height, chart.Seam.width));
        Assert.Equal(0.25f, chart.Pitch, 5);
        Assert.Equal(0.223125f, chart.TileSizeFor(0.25f, 1f), 5);
        Assert.All(chart.Mesh.uv, uv => Assert.True(uv.x > 0f && uv.x < 1f && uv.y > 0f && uv.y < 1f));
        // 16 tiles have 64 vertices, and every one keeps its own uv in the charted mesh.
        Assert.Equal(64, chart.Mesh.uv.Distinct().Count());
        Assert.Same(chart, ObsalorTileChart.For(mesh, Vector3.forward));
    }

    [Fact]
    public void FewerThanThreeTilesGiveNoChart()
    {
        Host.Editor();
        Mesh two = Tiles(2), three = Tiles(3);
        ObsalorTileChart.For(two, Vector3.zero);
        ObsalorTileChart.For(three, Vector3.zero);
        PlayerLoop.Frame(0.4f);
        // Two tiles stay null even a frame after the debounce, while three from the same batch
        // build.
        Assert.Null(ObsalorTileChart.For(two, Vector3.zero));
        PlayerLoop.Frame();
        Assert.Null(ObsalorTileChart.For(two, Vector3.zero));
        Assert.Equal(3, ObsalorTileChart.For(three, Vector3.zero).Tiles);
    }

    [Fact]
    public void AChangedMeshRestartsTheDebounceAndIsRebuilt()
    {
        Host.Editor();
        Mesh mesh = Tiles(4);
        ObsalorTileChart.For(mesh, Vector3.forward);
        PlayerLoop.Frame(0.4f);
        ObsalorTileChart old = ObsalorTileChart.For(mesh, Vector3.forward);

        // Doubling size doubles the 0.25 pitch, so the rebuilt chart reports 0.5.
        mesh.vertices = Tiles(4, 2f).vertices;
        Assert.Null(ObsalorTileChart.For(mesh, Vector3.forward));
        PlayerLoop.Frame(0.3f);
        // Passes only when the chart is still missing and the old chart's mesh has been destroyed,
        // since Unity compares destroyed objects equal to null.
        Assert.Null(ObsalorTileChart.For(mesh, Vector3.forward) ?? (object)old.Mesh);
        // The two frames add up to the 0.4 s wait.
        PlayerLoop.Frame(0.1f);
        Assert.Equal(0.5f, ObsalorTileChart.For(mesh, Vector3.forward).Pitch, 5);
    }

    [Fact]
    public void ASceneChangeFreesTheCharts()
    {
        Host.Editor();
        Mesh mesh = Tiles(4);
        ObsalorTileChart.For(mesh, Vector3.forward);
        PlayerLoop.Frame(0.4f);
        ObsalorTileChart chart = ObsalorTileChart.For(mesh, Vector3.forward);
        Texture2D seam = chart.Seam;
        Host.Scene(GameScenes.FLIGHT);
        // Unity's == reports the destroyed seam texture as null.
        Assert.True(seam == null);
        Assert.Null(ObsalorTileChart.For(mesh, Vector3.forward) ?? (object)chart.Mesh);
    }
}
