using System.Linq;
using Obsalor;
using UnityEngine;
using Xunit;
using static Obsalor.ObsalorRustSource;

public class RustSourceTests
{
    static readonly byte[] AllTiled = Enumerable.Repeat((byte)255, GridSize * GridSize).ToArray();
    static readonly Vector3[] Corners = { Vector3.zero, new Vector3(2, 0, 0), new Vector3(0, 2, 0), new Vector3(0, -6, 0) };
    static readonly Vector2[] Uv = { Vector2.zero, new Vector2(0.5f, 0), new Vector2(0, 0.5f), new Vector2(0, 0.2f) };

    [Fact] // job 18
    public void ReadsTheBakeFindsASeatAndPicksATiledTriangle()
    {
        // A 256 texel bake: the left half tiled (10) with seams (255) every 32 texels, the right half bare (0).
        var source = new Texture2D(256, 256);
        source.SetPixels32(Enumerable.Range(0, 256 * 256).Select(i => i % 256 >= 128 ? (byte)0 : i % 32 == 0 || i / 256 % 32 == 0 ? (byte)255 : (byte)10)
            .Select(r => new Color32(r, 0, 0, 255)).ToArray());
        var bake = new RenderTexture(256, 256, 0);
        Graphics.Blit(source, bake);

        byte[] grid = ReadGrid(bake);
        Assert.Equal((true, 10, 0), (AnyTiled(grid), (int)grid[5 * GridSize + 3], (int)grid[5 * GridSize + 20]));
        // The window starts at bake texel (0, 38): its seams lie at x 0, 32... and y 26, 58...
        Window w = ReadWindow(bake, new Vector2(0.25f, 0.4f));
        Assert.Equal((0, 38, 255, 10, 255), (w.X0, w.Y0, w.Data[0], w.Data[1 * WindowSize + 1], w.Data[26 * WindowSize + 40]));

        float x = 20f, y = 46f;
        Assert.True(FindTile(w.Data, ref x, ref y, out float radius));
        // The seat is the middle of its 31 texel cell, the radius between half its side and half its diagonal.
        Assert.Equal((16, 42, true), ((int)x, (int)y, radius > 15.5f && radius < 22f));
        Assert.Equal((0.4f, 1f), (Chance(0.5f, 2f), Chance(1f, 3f)));

        // One triangle on the tiled half (area 2), one on the bare half.
        var sampler = new Sampler(3f);
        sampler.AddMesh(7, Corners, null, Uv, new[] { 0, 1, 2 }, Matrix4x4.identity, grid, new Vector2(1f, 1f), new Vector2(0f, 0f));
        sampler.AddMesh(8, Corners, null, Uv, new[] { 0, 1, 3 }, Matrix4x4.identity, grid, new Vector2(1f, 1f), new Vector2(0.5f, 0f));
        Pick pick = sampler.Result;
        Assert.Equal((true, 7, 2f, 4f, Corners[1]), (pick.Found, pick.Mesh, sampler.Area, pick.MetresPerUv, pick.B));
        Assert.Equal(new Vector3(1f, 0.5f, 0f), UvToObject(pick, new Vector2(0.25f, 0.125f)));
    }

    [Fact]
    public void FindTileRefusesASeamATinyHoleAndAWrongWindow()
    {
        byte[] seam = Enumerable.Repeat((byte)255, WindowSize * WindowSize).ToArray();
        // A round hole 5 texels across around (64, 64).
        byte[] hole = seam.Select((v, i) => (i % WindowSize - 64) * (i % WindowSize - 64) + (i / WindowSize - 64) * (i / WindowSize - 64) < 5 ? (byte)0 : v).ToArray();
        foreach (byte[] window in new[] { seam, hole, new byte[100] })
        {
            float x = 64f, y = 64f;
            Assert.False(FindTile(window, ref x, ref y, out _));
        }
    }

    [Fact]
    public void SamplerPicksByAreaAndFindsNothingWithoutTiledTriangles()
    {
        // Areas 2 and 6: the second is picked three times in four.
        int second = Enumerable.Range(0, 1000).Count(seed =>
        {
            var s = new Sampler(seed);
            s.AddMesh(0, Corners, null, Uv, new[] { 0, 1, 2, 3, 1, 0 }, Matrix4x4.identity, AllTiled, Vector2.one, Vector2.zero);
            return s.Result.A == Corners[3];
        });
        Assert.InRange(second, 700, 800);

        var empty = new Sampler(1f);
        empty.AddMesh(0, Corners, null, Uv, new[] { 0, 1, 2 }, Matrix4x4.identity, new byte[GridSize * GridSize], Vector2.one, Vector2.zero);
        Assert.Equal((false, 0f), (empty.Result.Found, empty.Area));
    }

    [Fact]
    public void UvToObjectOnADegenerateTriangleGivesThePickedPosition()
    {
        var p = new Pick { Position = Vector3.one, A = Corners[1], B = Corners[2], UvA = Uv[1], UvB = Uv[1], UvC = Uv[1] };
        Assert.Equal(Vector3.one, UvToObject(p, Uv[2]));
    }
}
