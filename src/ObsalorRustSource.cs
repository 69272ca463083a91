using System;
using UnityEngine;

namespace Obsalor
{
    /// <summary>
    /// Logic needed by the source chain: area-weighted selection of the one tiled face, and
    /// the "mostly-unbroken disc around my seat" test.
    /// </summary>
    public static class ObsalorRustSource
    {
        /// <summary>The seam bake's resolution.</summary>
        public const int GridSize = 32;

        /// <summary>Grid bytes at or above this are tiled.</summary>
        public const byte TiledThreshold = 5;

        /// <summary>Source chance per m2 of mostly-unbroken disc per broken-neighbour fraction.</summary>
        public const float ChancePerArea = 0.40f;

        /// <summary>Side of the local window read back around the hit.</summary>
        public const int WindowSize = 128;

        /// <summary>The safeguard's threshold, in window texels.</summary>
        public const byte SeamTexel = 20;

        public static bool AnyTiled(byte[] grid)
        {
            // A missing grid counts as having no tiled cells.
            if (grid == null)
            {
                return false;
            }
            for (int i = 0; i < grid.Length; i++)
            {
                if (grid[i] >= TiledThreshold)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the whole-part grid back from the seam bake (one R8 texel per grid cell).
        /// </summary>
        public static byte[] ReadGrid(RenderTexture seam)
        {
            return ReadRed(seam, GridSize, Vector2.one, Vector2.zero);
        }

        /// <summary>
        /// Reads the local window the source logic works in: a window WindowSize texels wide
        /// centred on the given UV, and records where it sits in the whole bake.
        /// </summary>
        public static Window ReadWindow(RenderTexture seam, Vector2 uv)
        {
            Window w = new Window
            {
                MapWidth = seam.width,
                MapHeight = seam.height
            };
            // Window origin in bake texels, kept unclamped. For a 1024-wide bake at u = 0.5 it is
            // 512 - 64 = 448.
            int wx = Mathf.FloorToInt(uv.x * seam.width) - WindowSize / 2;
            int wy = Mathf.FloorToInt(uv.y * seam.height) - WindowSize / 2;
            w.X0 = wx;
            w.Y0 = wy;
            // Blit scale and offset select that sub-rectangle. Here the scale is 128/1024 = 0.125
            // and the offset is 448/1024 = 0.4375.
            Vector2 scale = new Vector2((float)WindowSize / seam.width, (float)WindowSize / seam.height);
            Vector2 offset = new Vector2((float)wx / seam.width, (float)wy / seam.height);
            w.Data = ReadRed(seam, WindowSize, scale, offset);
            return w;
        }

        /// <summary>Shared readback: blits the bake through the given UV window into a square temp
        /// texture, then pulls its red channel back to the CPU as bytes.</summary>
        private static byte[] ReadRed(RenderTexture source, int size, Vector2 scale, Vector2 offset)
        {
            RenderTexture tmp = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(source, tmp, scale, offset);
            // ReadPixels reads from RenderTexture.active, so tmp must be active here. The previous
            // target is restored afterwards.
            RenderTexture.active = tmp;
            // Linear flag matches the Linear temporary so readback bytes are not sRGB-converted.
            Texture2D rb = new Texture2D(size, size, TextureFormat.RGB24, false, true);
            rb.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            Color32[] cols = rb.GetPixels32();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            UnityEngine.Object.DestroyImmediate(rb);
            byte[] res = new byte[size * size];
            // Bounded by both lengths so a short pixel array cannot index out of range.
            for (int i = 0; i < res.Length && i < cols.Length; i++)
            {
                res[i] = cols[i].r;
            }
            return res;
        }

        /// <summary>
        /// The chance that one BreakSurface raycast fires a burn-through. brokenFrac is the
        /// tiled material's broken-neighbour fraction; tiledArea is how much mostly-unbroken
        /// disc is available around the hit.
        /// </summary>
        public static float Chance(float brokenFrac, float tiledArea)
        {
            // For example, 0.5 broken fraction times 2 m2 times 0.40 gives 0.4. Products above 1
            // clamp to a certain burn.
            return Mathf.Clamp01(brokenFrac * tiledArea * ChancePerArea);
        }

        /// <summary>
        /// Walks through the window to a seat: starting from the lowest-valued texel near the
        /// given point, it follows the paired-ray gradient until the surrounding rays are
        /// balanced, then accepts the seat only if the clear region around it is round enough.
        /// Returns false when no acceptable seat is found.
        /// </summary>
        public static bool FindTile(byte[] window, ref float x, ref float y, out float radius)
        {
            radius = 0f;
            // Indexing below assumes exactly WindowSize x WindowSize bytes.
            if (window == null || window.Length != WindowSize * WindowSize)
            {
                return false;
            }
            // Start at the lowest-valued texel near the given point, nearest first on ties.
            int sx = Mathf.Clamp((int)x, 0, WindowSize - 1), sy = Mathf.Clamp((int)y, 0, WindowSize - 1);
            // Searches a 13x13 neighbourhood. On equal values the texel nearest the start wins.
            byte best = 255;
            int bestDist = int.MaxValue;
            int bx = sx, by = sy;
            for (int dy = -6; dy <= 6; dy++)
            {
                for (int dx = -6; dx <= 6; dx++)
                {
                    int px = sx + dx, py = sy + dy;
                    if (px < 0 || py < 0 || px >= WindowSize || py >= WindowSize)
                    {
                        continue;
                    }
                    byte v = window[py * WindowSize + px];
                    int d2 = dx * dx + dy * dy;
                    if (v < best || (v == best && d2 < bestDist))
                    {
                        best = v;
                        bestDist = d2;
                        bx = px;
                        by = py;
                    }
                }
            }
            // Even the clearest texel near the start lies on a seam, so there is nothing to walk
            // from.
            if (best >= SeamTexel)
            {
                return false;
            }

            // At each texel, measure the clear travel along 32 evenly spaced rays and step
            // along the summed contrast between facing pairs of rays.
            float px2 = bx + 0.5f, py2 = by + 0.5f;
            float[] rays = new float[32];
            float[] sorted = new float[32];
            const int Iterations = 12;
            for (int iter = 0; iter < Iterations; iter++)
            {
                for (int i = 0; i < 32; i++)
                {
                    float ang = i * (Mathf.PI * 2f / 32f);
                    float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                    // The cap is 57.6 texels. A ray that leaves the window keeps the cap, so
                    // window edges count as clear travel.
                    float dist = 16f * 3.6f;
                    for (float s = 0.5f; s < 16f * 3.6f; s += 0.5f)
                    {
                        int ix = (int)(px2 + cs * s), iy = (int)(py2 + sn * s);
                        if (ix < 0 || iy < 0 || ix >= WindowSize || iy >= WindowSize)
                        {
                            break;
                        }
                        if (window[iy * WindowSize + ix] >= SeamTexel)
                        {
                            dist = s;
                            break;
                        }
                    }
                    rays[i] = dist;
                    sorted[i] = dist;
                }
                Array.Sort(sorted);
                // Robust "empty space" estimate: the ninth-shortest clear travel, so a single
                // edge or one near break cannot define the local scale.
                float E = Mathf.Max(sorted[8], 1f);
                float brokenLimit = 1.7f * E;

                // The paired-ray gradient is the only source of direction.
                float gx = 0f, gy = 0f;
                int contrast = 0;
                for (int i = 0; i < 16; i++)
                {
                    float a = rays[i];
                    float b = rays[i + 16];
                    // Rays far longer than the local scale point into open space. They are left
                    // out so one open side cannot dominate the direction.
                    if (a > brokenLimit || b > brokenLimit)
                    {
                        continue;
                    }
                    float ang = i * (Mathf.PI * 2f / 32f);
                    // A longer ray a than its opposite b pushes the point toward a, away from the
                    // nearer break.
                    float contrastValue = 0.5f * (a - b);
                    gx += Mathf.Cos(ang) * contrastValue;
                    gy += Mathf.Sin(ang) * contrastValue;
                    contrast++;
                }
                if (contrast >= 4)
                {
                    // Rescales the summed contrast by 2/contrast so the step length does not grow
                    // with the number of usable pairs.
                    gx *= 2f / contrast;
                    gy *= 2f / contrast;
                }
                else
                {
                    // Not enough pairs to define a direction. Force one move away from the
                    // nearest break.
                    int bi = 0;
                    for (int i = 1; i < 32; i++)
                    {
                        if (rays[i] < rays[bi])
                        {
                            bi = i;
                        }
                    }
                    // Adding PI points away from the shortest ray. The forced step is 3 texels.
                    float ang = bi * (Mathf.PI * 2f / 32f) + Mathf.PI;
                    gx = Mathf.Cos(ang) * 3f;
                    gy = Mathf.Sin(ang) * 3f;
                }

                // Requiring contrast >= 4 means a forced escape step is never mistaken for
                // balance.
                if (Mathf.Sqrt(gx * gx + gy * gy) < 0.6f && contrast >= 4)
                {
                    // Balanced: accept only a reasonably sized, round clear region.
                    float unbrokenLimit = 1.35f * E;
                    int clear = 0;
                    float meanClear = 0f;
                    for (int i = 0; i < 32; i++)
                    {
                        if (rays[i] <= unbrokenLimit)
                        {
                            clear++;
                            meanClear += rays[i];
                        }
                    }
                    // Accepted only if E lies in [3, 34.56) texels, at least 21 of 32 rays stay
                    // within 1.35E, and even the shortest ray reaches 0.7E.
                    if (E < 3f || E >= 16f * 2.16f || clear < 21 || sorted[0] < 0.7f * E)
                    {
                        return false;
                    }
                    x = px2;
                    y = py2;
                    // clear is at least 21 here, so the divisor is never zero.
                    radius = meanClear / clear;
                    return true;
                }
                // Move along the gradient, halving the step until it lands below the seam threshold.
                for (float stepScale = 1f; stepScale >= 0.25f; stepScale *= 0.5f)
                {
                    // Keeps an 8-texel margin from the window edge.
                    float nx2 = Mathf.Clamp(px2 + stepScale * gx, 8f, WindowSize - 8f);
                    float ny2 = Mathf.Clamp(py2 + stepScale * gy, 8f, WindowSize - 8f);
                    if (window[(int)ny2 * WindowSize + (int)nx2] < SeamTexel)
                    {
                        px2 = nx2;
                        py2 = ny2;
                        break;
                    }
                }
            }
            // No balanced seat within 12 iterations.
            return false;
        }

        /// <summary>
        /// Collects, in a single area-weighted pass over many meshes' triangles, the one
        /// triangle to lock onto. Area grows as triangles are added, and Result is filled in
        /// whenever a triangle wins the pass.
        /// </summary>
        public sealed class Sampler
        {
            private readonly System.Random rng;
            private double total;
            private Pick pick;

            public Sampler(float seed)
            {
                // The same seed always reproduces the same picks.
                rng = new System.Random((int)seed * 7919 + 17);
            }

            /// <summary>
            /// Total tiled material area (square metres) fed in so far.
            /// </summary>
            public float Area
            {
                get { return (float)total; }
            }

            /// <summary>
            /// The winning triangle with its scale. Found is false when no tiled triangle
            /// was fed in at all.
            /// </summary>
            public Pick Result
            {
                get { return pick; }
            }

            /// <summary>
            /// The next value of the sampler's random stream.
            /// </summary>
            public float Next()
            {
                return (float)rng.NextDouble();
            }

            public void AddMesh(
                int index,
                Vector3[] vertices,
                Vector3[] normals,
                Vector2[] uv,
                int[] triangles,
                Matrix4x4 toPart,
                byte[] grid,
                Vector2 uvScale,
                Vector2 uvOffset
            )
            {
                if (vertices == null || uv == null || triangles == null || grid == null
                    || uv.Length != vertices.Length || grid.Length != GridSize * GridSize)
                {
                    return;
                }
                bool hasNormals = normals != null && normals.Length == vertices.Length;
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                {
                    int ia = triangles[t], ib = triangles[t + 1], ic = triangles[t + 2];
                    if (ia < 0 || ib < 0 || ic < 0 || ia >= vertices.Length || ib >= vertices.Length || ic >= vertices.Length)
                    {
                        continue;
                    }
                    Vector2 ua = Vector2.Scale(uv[ia], uvScale) + uvOffset;
                    Vector2 ub = Vector2.Scale(uv[ib], uvScale) + uvOffset;
                    Vector2 uc = Vector2.Scale(uv[ic], uvScale) + uvOffset;
                    Vector2 centroid = (ua + ub + uc) / 3f;
                    if (!Tiled(grid, centroid.x, centroid.y))
                    {
                        continue;
                    }
                    Vector3 a3 = vertices[ia];
                    Vector3 b3 = vertices[ib];
                    Vector3 c3 = vertices[ic];
                    // MultiplyVector applies rotation and scale but no translation, so area is in
                    // part space. Position, A, B and C below stay in the mesh's own vertex space.
                    Vector3 cross = Vector3.Cross(toPart.MultiplyVector(b3 - a3), toPart.MultiplyVector(c3 - a3));
                    double area = 0.5 * cross.magnitude;
                    if (area <= 1e-9)
                    {
                        continue;
                    }
                    // total grows before the draw, so the first tiled triangle always wins
                    // (NextDouble is below 1). That is why Found is true whenever any tiled
                    // triangle was fed in.
                    total += area;
                    // Reservoir draw: each tiled triangle replaces the pick with probability
                    // area/total, so the final pick is area-weighted. With areas 1 then 3, the
                    // second wins with 3/4 and the first survives with 1/4.
                    if (rng.NextDouble() * total < area)
                    {
                        // Uniform barycentric sample via the standard fold: throw two
                        // uniforms at the unit square and mirror any point that lands
                        // outside the unit triangle back in. This keeps an unbiased
                        // uniform distribution over the triangle.
                        float r1 = (float)rng.NextDouble();
                        float r2 = (float)rng.NextDouble();
                        if (r1 + r2 > 1f)
                        {
                            r1 = 1f - r1;
                            r2 = 1f - r2;
                        }
                        float r0 = 1f - r1 - r2;
                        // The winding-based face normal is in mesh space and is only a fallback.
                        // Blended vertex normals replace it when present and not near zero.
                        Vector3 tri = Vector3.Cross(b3 - a3, c3 - a3).normalized;
                        if (hasNormals)
                        {
                            Vector3 blended = normals[ia] * r0 + normals[ib] * r1 + normals[ic] * r2;
                            if (blended.sqrMagnitude > 1e-6f)
                            {
                                tri = blended.normalized;
                            }
                        }
                        float uvArea = 0.5f * Mathf.Abs((ub.x - ua.x) * (uc.y - ua.y) - (ub.y - ua.y) * (uc.x - ua.x));
                        pick = new Pick
                        {
                            Found = true,
                            Mesh = index,
                            Position = a3 * r0 + b3 * r1 + c3 * r2,
                            Normal = tri,
                            Uv = ua * r0 + ub * r1 + uc * r2,
                            A = a3,
                            B = b3,
                            C = c3,
                            UvA = ua,
                            UvB = ub,
                            UvC = uc,
                            MetresPerUv = uvArea > 1e-12f
                                ? Mathf.Sqrt((float)area / uvArea)
                                : 0f
                        };
                    }
                }
            }

            private static bool Tiled(byte[] grid, float u, float v)
            {
                // Wraps repeating UVs into [0,1) before indexing, so u = 1.3 and u = 0.3 both land
                // in cell 9.
                u -= Mathf.Floor(u);
                v -= Mathf.Floor(v);
                // Min guards against a u just under 1 rounding up to cell 32.
                int gx = Mathf.Min(GridSize - 1, (int)(u * GridSize));
                int gy = Mathf.Min(GridSize - 1, (int)(v * GridSize));
                return grid[gy * GridSize + gx] >= TiledThreshold;
            }
        }

        /// <summary>
        /// The triangle's identity, position, normal and UV, plus the ratio of on-model
        /// length to UV on the picked triangle.
        /// </summary>
        public struct Pick
        {
            /// <summary>
            /// Defaults to false, which is how an empty Sampler reports no pick.
            /// </summary>
            public bool Found;
            public int Mesh;
            public Vector3 Position;
            public Vector3 Normal;
            public Vector2 Uv;
            public Vector3 A;
            public Vector3 B;
            public Vector3 C;
            public Vector2 UvA;
            public Vector2 UvB;
            public Vector2 UvC;
            public float MetresPerUv;
        }

        /// <summary>A square local window cut out of the seam bake, with where it sits in the whole bake.</summary>
        public struct Window
        {
            public byte[] Data;
            /// <summary>
            /// Not clamped, so it can be negative or run past MapWidth near a bake edge.
            /// </summary>
            public int X0;
            public int Y0;
            public int MapWidth;
            public int MapHeight;
        }

        /// <summary>
        /// Linear (not clamped) barycentric coordinates of uv on the triangle
        /// (uva,uvb,uvc), expressed in object space: solve for the blend weights
        /// that reproduce the given uv, then use the same weights on the object
        /// space vertices. A degenerate (zero-area) UV triangle, where there is
        /// nothing to solve against, simply returns the picked position
        /// unchanged rather than dividing by zero.
        /// </summary>
        public static Vector3 UvToObject(Pick p, Vector2 uv)
        {
            Vector2 d01 = p.UvB - p.UvA;
            Vector2 d02 = p.UvC - p.UvA;
            float det = d01.x * d02.y - d01.y * d02.x;
            if (Mathf.Abs(det) < 1e-12f)
            {
                return p.Position;
            }
            Vector2 dp = uv - p.UvA;
            // Cramer's rule on the UV edge vectors. Results are not clamped, so a uv outside the
            // triangle extrapolates beyond it.
            float du = (dp.x * d02.y - dp.y * d02.x) / det;
            float dv = (d01.x * dp.y - d01.y * dp.x) / det;
            return p.A + (p.B - p.A) * du + (p.C - p.A) * dv;
        }
    }
}
