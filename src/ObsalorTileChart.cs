/*
 * Builds, for one source mesh, a copy of that mesh whose UVs lay each tile-like connected piece
 * flat in a 2D atlas. It also builds two single-channel textures: a base texture with the tile
 * border edges drawn light on dark, and a blurred seam texture at half that resolution. Callers go
 * through For, which keeps one cache entry per mesh, waits until the mesh's signature has stayed
 * unchanged for a short delay, and allows at most one Build per frame across all meshes. Build
 * runs as a fixed pipeline: union-find components, tile selection, pitch measurement, sheet growth
 * from a heap, relaxation, row packing of sheets, shrinking of crowded tiles, then rasterising the
 * edges. The static cache, the request counter, the last build frame and the scene hook are shared
 * by all meshes; the scene hook empties the cache whenever a scene load is requested.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obsalor
{
    // Une tuile par composante connexe du maillage, rassemblees par feuillets. Chaque feuillet part
    // de la tuile la plus tournee vers la directrice et s'etend de voisine en voisine (normales du
    // meme cote) : chaque tuile y est posee contre celle d'ou elle vient, sans changer d'echelle.
    // Les positions sont ensuite moyennees sur les joints, les feuillets ranges en lignes, et chaque
    // tuile retrecie de ce que ses voisines en exigent. La carte donne un fond (aretes des tuiles)
    // et une couche de joints a demi-resolution.

    internal sealed class ObsalorTileChart
    {
        /// <summary>
        /// Read only in TileSizeFor, where the result scales linearly with it.
        /// </summary>
        private const float ReliefCell = 0.28f;

        public const float StreakScale = 1.5f;

        /// <summary>
        /// Target number of texels across one pitch. Build uses texelsPerUnit = min(51 / pitch,
        /// what still fits MaxSize); for example, a pitch of 0.2 gives 255 texels per unit unless
        /// the packed layout is too large.
        /// </summary>
        private const float TexelsPerTile = 51f;
        /// <summary>
        /// Only compared with pitch * texelsPerUnit to add a warning to the build log; it never
        /// changes the layout.
        /// </summary>
        private const float MinTexelsPerTile = 24f;
        /// <summary>
        /// Bounds the longer side of the packed layout to MaxSize - 2 * Margin texels, before the
        /// margin is added back and the size is rounded up to a multiple of four.
        /// </summary>
        private const int MaxSize = 4096;
        /// <summary>
        /// Empty texels kept on each side of the layout in the base texture, so lines near the
        /// layout's edge are not clipped.
        /// </summary>
        private const int Margin = 8;

        /// <summary>
        /// Target ratio of seam ink to the tile area measured in seam texels. The gain derived from
        /// it is clamped to at most 1, so it can dim dense seams but never brightens sparse ones.
        /// </summary>
        private const float SeamDensity = 0.045f;

        /// <summary>
        /// Background value of the base texture. Edge pixels blend from this value toward BaseLight
        /// by coverage, and each pixel keeps the highest value drawn on it.
        /// </summary>
        private const byte BaseDark = 69;
        private const byte BaseLight = 255;

        // Les deux derniers sous-maillages ne comptent pas dans la surface d'uv d'une tuile.
        private const int TrailingSubMeshes = 2;

        /// <summary>
        /// Number of Relax sweeps; they alternate between forward and backward index order.
        /// </summary>
        private const int RelaxPasses = 60;

        // Plancher du retrecissement d'une tuile.
        private const float MinScale = 0.5f;

        // Place laissee entre deux tuiles voisines, en somme de leurs rayons : sans lien, puis liees.
        private const float LooseRoom = 0.9f;
        private const float LinkedRoom = 0.7f;

        /// <summary>
        /// Half of Build's texelsPerUnit, because the seam texture has half the base resolution.
        /// Only TileSizeFor reads it.
        /// </summary>
        private float seamTexelsPerUnit;

        /// <summary>
        /// Counts every For call; every 1024th call triggers a Sweep of cache entries whose mesh
        /// has been destroyed.
        /// </summary>
        private static int requests;

        /// <summary>
        /// Copy of the source mesh whose uv channel is replaced by the chart layout. The chart owns
        /// it, and Release destroys it.
        /// </summary>
        public Mesh Mesh { get; private set; }
        public Texture2D Base { get; private set; }
        /// <summary>
        /// Half the base texture's width and height; its values are seam ink scaled by the density
        /// gain.
        /// </summary>
        public Texture2D Seam { get; private set; }
        public int Tiles { get; private set; }
        public int Sheets { get; private set; }
        /// <summary>
        /// Median distance between each tile centre and its nearest other centre, in mesh units.
        /// Most layout distances in Build are multiples of it.
        /// </summary>
        public float Pitch { get; private set; }

        /// <summary>
        /// Scales tileSize / 0.25 by ReliefCell and by seam texels per unit, and divides by 128
        /// times metresPerUnit; metresPerUnit is clamped to at least 0.0001, so zero cannot divide.
        /// For example, tileSize 0.25, metresPerUnit 1 and seamTexelsPerUnit 128 give 0.28.
        /// </summary>
        public float TileSizeFor(float tileSize, float metresPerUnit)
        {
            return ReliefCell * (tileSize / 0.25f) * seamTexelsPerUnit /
                (128f * Mathf.Max(metresPerUnit, 0.0001f));
        }

        /// <summary>
        /// Cheap fingerprint of a mesh, recomputed on each For call to detect edits. Equals
        /// compares the Vector3 fields with Unity's ==, which treats nearly equal vectors as equal,
        /// so very small bounds changes do not count as a change.
        /// </summary>
        private struct Signature : IEquatable<Signature>
        {
            public int Vertices;
            public int SubMeshes;
            public uint Indices;
            public Vector3 Center;
            public Vector3 Size;

            public static Signature Of(Mesh m)
            {
                var s = new Signature { Vertices = m.vertexCount, SubMeshes = m.subMeshCount };
                for (int l = 0; l < s.SubMeshes; l++)
                    s.Indices = s.Indices * 31u + m.GetIndexCount(l);
                var b = m.bounds;
                s.Center = b.center;
                s.Size = b.size;
                return s;
            }

            public bool Equals(Signature o)
            {
                return Vertices == o.Vertices && SubMeshes == o.SubMeshes && Indices == o.Indices && Center == o.Center && Size == o.Size;
            }
        }

        /// <summary>
        /// Cache state for one source mesh. ChangedAt is the realtime at which the mesh was first
        /// seen or its signature last changed; Failed makes For return null without rebuilding
        /// until the signature changes or the cache is cleared.
        /// </summary>
        private sealed class Entry
        {
            public ObsalorTileChart Chart;
            public Signature Sig;
            public float ChangedAt;
            public bool Failed;
        }

        // Une entree par maillage source ; la signature (sommets, indices, centre, taille) dit
        // quand il a change.
        private static readonly Dictionary<Mesh, Entry> cache = new Dictionary<Mesh, Entry>();

        // Carte du maillage, construite au plus une fois par image et seulement quand sa signature
        // est restee stable Debounce secondes ; null tant qu'elle n'est pas prete ou si elle a echoue.
        public static ObsalorTileChart For(Mesh source, Vector3 windward)
        {
            // Unity's equality makes a destroyed mesh count as null too.
            if (source == null)
            {
                return null;
            }
            // The hook is created on the first call and registered once; its handler empties the
            // whole cache when a scene load is requested.
            if (hook == null)
            {
                hook = new SceneHook();
                GameEvents.onGameSceneLoadRequested.Add(hook.OnSceneChange);
            }
            // The mask keeps the low ten bits, so the sweep runs on request 1024, 2048 and so on.
            if ((++requests & 1023) == 0)
            {
                Sweep();
            }
            // Computed on every call, including when a chart is cached, because this is how edits
            // to the mesh are noticed.
            var s = Signature.Of(source);
            // A mesh seen for the first time only starts the debounce clock; this call then
            // returns null because the delay has not passed.
            if (!cache.TryGetValue(source, out var entry))
            {
                entry = new Entry { Sig = s, ChangedAt = Time.realtimeSinceStartup };
                cache[source] = entry;
            }
            else if (!s.Equals(entry.Sig))
            {
                // A changed signature restarts the clock, clears any remembered failure and
                // destroys the old chart's mesh and textures. Callers get null until the mesh has
                // stayed stable again.
                entry.Sig = s;
                entry.ChangedAt = Time.realtimeSinceStartup;
                entry.Failed = false;
                if (entry.Chart != null)
                {
                    entry.Chart.Release();
                    entry.Chart = null;
                }
            }
            // A built chart, or a remembered failure (null), is returned as is. The windward
            // argument only matters on the call that actually builds, so later calls with a
            // different direction still get the same chart.
            if (entry.Chart != null || entry.Failed)
            {
                return entry.Chart;
            }
            // Waits until the signature has held for Debounce seconds. lastBuildFrame is shared by
            // all meshes, so at most one Build runs per frame and the others return null until a
            // later frame.
            if (Time.realtimeSinceStartup - entry.ChangedAt < Debounce || Time.frameCount == lastBuildFrame)
            {
                return null;
            }
            // Set before Build, so a build that throws still uses up this frame's slot.
            lastBuildFrame = Time.frameCount;
            // An exception is logged and recorded as a failure, so it is not retried until the
            // signature changes.
            try { entry.Chart = Build(source, windward); }
            catch (Exception ex) { ObsalorBootstrap.LogError("carte de tuiles de '" + source.name + "' : " + ex); entry.Chart = null; }
            entry.Failed = entry.Chart == null;
            return entry.Chart;
        }

        // Les entrees dont le maillage a ete detruit.
        private static readonly List<Mesh> deadScratch = new List<Mesh>();

        /// <summary>
        /// Dead keys are collected first and removed afterwards, because removing from a Dictionary
        /// while enumerating it throws. Unity's equality makes destroyed meshes compare equal to
        /// null; the same key reference is then used to look them up and remove them.
        /// </summary>
        private static void Sweep()
        {
            deadScratch.Clear();
            foreach (var kv in cache)
            {
                if (kv.Key == null)
                {
                    deadScratch.Add(kv.Key);
                }
            }
            for (int i = 0; i < deadScratch.Count; i++)
            {
                var e = cache[deadScratch[i]];
                if (e.Chart != null)
                {
                    e.Chart.Release();
                }
                cache.Remove(deadScratch[i]);
            }
            deadScratch.Clear();
        }

        private const float Debounce = 0.35f;
        /// <summary>
        /// Starts at -1 so that a build is allowed on the very first frame.
        /// </summary>
        private static int lastBuildFrame = -1;

        /// <summary>
        /// Holds the scene-change handler as an instance method so it can be added to the event's
        /// handler list.
        /// </summary>
        private sealed class SceneHook
        {
            public void OnSceneChange(GameScenes scene)
            {
                ReleaseAll();
            }
        }
        private static SceneHook hook;

        /// <summary>
        /// Destroys the assets of every cached chart and empties the cache. Meshes still in use
        /// start a new debounce period on their next For call.
        /// </summary>
        private static void ReleaseAll()
        {
            foreach (var e in cache.Values)
            {
                if (e.Chart != null)
                {
                    e.Chart.Release();
                }
            }
            cache.Clear();
        }

        /// <summary>
        /// Destroys the copied mesh and both textures, then clears the references, so a second
        /// Release does nothing.
        /// </summary>
        private void Release()
        {
            if (Mesh != null)
            {
                UnityEngine.Object.Destroy(Mesh);
            }
            if (Base != null)
            {
                UnityEngine.Object.Destroy(Base);
            }
            if (Seam != null)
            {
                UnityEngine.Object.Destroy(Seam);
            }
            Mesh = null;
            Base = null;
            Seam = null;
        }

        /// <summary>
        /// Returns null for an unreadable mesh, an empty mesh, a uv array whose length differs from
        /// the vertex count, fewer than three tiles, or tiles with no neighbour in the grid.
        /// Otherwise it returns a chart that owns new Unity objects.
        /// </summary>
        private static ObsalorTileChart Build(Mesh source, Vector3 windward)
        {
            if (!source.isReadable)
            {
                ObsalorBootstrap.Log("carte de tuiles : maillage '" + source.name + "' illisible, pas de motif Tuiles dessus");
                return null;
            }
            // Realtime at the start, used only for the millisecond figure in the log line.
            float started = Time.realtimeSinceStartup;
            Vector3[] vertices = source.vertices;
            Vector2[] uv = source.uv;
            int[] triangles = source.triangles;
            int vertexCount = vertices.Length;
            int triangleCount = triangles.Length / 3;
            // A mesh without UVs has a uv array of length 0, which differs from vertexCount and
            // ends the build here.
            if (vertexCount == 0 || triangleCount == 0 || uv.Length != vertexCount)
            {
                return null;
            }
            int subMeshCount = source.subMeshCount;
            // Triangles before the start of the second-to-last submesh count toward UV area. For
            // example, with 4 submeshes where submesh 2 starts at index 600, the first 200
            // triangles count; with 2 or fewer submeshes, all of them count.
            int uvTriangles = subMeshCount <= TrailingSubMeshes ? triangleCount : (int)(source.GetIndexStart(subMeshCount - TrailingSubMeshes) / 3u);
            int[] parent = new int[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                parent[i] = i;
            }
            // Joins the three corners of each triangle. Joining goes by vertex index, so vertices
            // that share a position but have different indices stay in separate components.
            for (int t = 0; t < triangleCount; t++)
            {
                int root = Find(parent, triangles[3 * t]);
                int rootB = Find(parent, triangles[3 * t + 1]);
                if (rootB != root)
                {
                    parent[rootB] = root;
                }
                int rootC = Find(parent, triangles[3 * t + 2]);
                if (rootC != root)
                {
                    parent[rootC] = root;
                }
            }
            // Numbers are given only to roots that some triangle touches. A vertex used by no
            // triangle keeps -1 through the next loop, and the UV loop skips it.
            int[] component = new int[vertexCount];
            int components = 0;
            for (int i = 0; i < vertexCount; i++)
            {
                component[i] = -1;
            }
            for (int t = 0; t < triangleCount; t++)
            {
                int root = Find(parent, triangles[3 * t]);
                if (component[root] < 0)
                {
                    component[root] = components++;
                }
            }
            // Reusing one array is sound because each root maps to itself: writing component[i] =
            // component[root] leaves the id stored at the root unchanged.
            for (int i = 0; i < vertexCount; i++)
            {
                int root = Find(parent, i);
                component[i] = component[root];
            }
            Vector3[] componentNormal = new Vector3[components];
            Vector3[] componentCenter = new Vector3[components];
            float[] componentArea = new float[components];
            float[] componentUvArea = new float[components];
            float[] componentEdge = new float[components];
            // Per-component sums: the signed half cross products (an area-weighted normal whose
            // direction follows the winding), the area-weighted centroid, the triangle area, twice
            // the UV area, and the longest squared edge.
            for (int t = 0; t < triangleCount; t++)
            {
                int i0 = triangles[3 * t];
                int i1 = triangles[3 * t + 1];
                int i2 = triangles[3 * t + 2];
                int c = component[i0];
                Vector3 p0 = vertices[i0];
                Vector3 p1 = vertices[i1];
                Vector3 p2 = vertices[i2];
                Vector3 cross = 0.5f * Vector3.Cross(p1 - p0, p2 - p0);
                float triangleArea = cross.magnitude;
                componentNormal[c] += cross;
                // The sum of the corners times area / 3 is the triangle's centroid times its area;
                // dividing by the total area later gives the area-weighted centre.
                componentCenter[c] += (p0 + p1 + p2) * (triangleArea / 3f);
                componentArea[c] += triangleArea;
                if (t < uvTriangles)
                {
                    Vector2 uv0 = uv[i0];
                    Vector2 uv1 = uv[i1];
                    Vector2 uv2 = uv[i2];
                    // This is the absolute UV cross product, which is twice the UV triangle area;
                    // the 1E-07 threshold below applies to this doubled value.
                    componentUvArea[c] += Mathf.Abs((uv1.x - uv0.x) * (uv2.y - uv0.y) - (uv1.y - uv0.y) * (uv2.x - uv0.x));
                }
                float longest = Mathf.Max((p1 - p0).sqrMagnitude, Mathf.Max((p2 - p1).sqrMagnitude, (p0 - p2).sqrMagnitude));
                if (longest > componentEdge[c])
                {
                    componentEdge[c] = longest;
                }
            }
            int[] tileOf = new int[components];
            int tileCount = 0;
            for (int c = 0; c < components; c++)
            {
                // Turns the longest squared edge into a length, so it can be compared with pitch
                // later.
                componentEdge[c] = Mathf.Sqrt(componentEdge[c]);
                if (componentArea[c] > 0f)
                {
                    componentCenter[c] /= componentArea[c];
                }
                // A component is a tile only if it has UV area and its net normal is not near
                // zero. A closed shell such as a cube has opposite faces whose cross products
                // cancel, so it gets -1.
                tileOf[c] = componentUvArea[c] > 1E-07f && componentNormal[c].sqrMagnitude > 1E-12f ? tileCount++ : -1;
            }
            if (tileCount < 3)
            {
                ObsalorBootstrap.Log("carte de tuiles : '" + source.name + "' n'a pas de tuiles reconnaissables (" + components + " composantes)");
                return null;
            }
            // area[k] is the length of the net normal, which is the tile's projected area (equal
            // to its true area when the tile is flat). radius is the radius of a disc with the
            // same area: an area of 0.0314 gives radius 0.1.
            Vector3[] center = new Vector3[tileCount];
            Vector3[] normal = new Vector3[tileCount];
            float[] area = new float[tileCount];
            float[] radius = new float[tileCount];
            for (int c = 0; c < components; c++)
            {
                int k = tileOf[c];
                if (k >= 0)
                {
                    center[k] = componentCenter[c];
                    area[k] = componentNormal[c].magnitude;
                    normal[k] = componentNormal[c] / area[k];
                    radius[k] = Mathf.Sqrt(area[k] / Mathf.PI);
                }
            }
            // The total must be taken before Array.Sort, which reorders area in place and breaks
            // the link between index and tile. After the sort, area is only used for the median.
            float totalArea = 0f;
            for (int k = 0; k < tileCount; k++)
            {
                totalArea += area[k];
            }
            Array.Sort(area);
            // Takes the upper median for an even count. The first grid uses cells twice that side
            // length, so nearest neighbours are searched within the 27 surrounding cells.
            float medianSide = Mathf.Sqrt(area[tileCount / 2]);
            Grid grid = new Grid(center, 2f * medianSide);
            float[] nearest = new float[tileCount];
            int nearestCount = 0;
            for (int k = 0; k < tileCount; k++)
            {
                float distance = grid.NearestOther(center, k);
                if (distance < float.MaxValue)
                {
                    nearest[nearestCount++] = distance;
                }
            }
            if (nearestCount == 0)
            {
                return null;
            }
            Array.Sort(nearest, 0, nearestCount);
            // Near only scans the 27 cells around a point, so a search radius larger than one cell
            // could miss neighbours. That is why the grid is rebuilt when reach (1.45 pitch)
            // exceeds the current cell size.
            float pitch = nearest[nearestCount / 2];
            float reach = 1.45f * pitch;
            if (reach > grid.Cell)
            {
                grid = new Grid(center, reach);
            }
            Vector2[] pos = new Vector2[tileCount];
            Vector3[] axisU = new Vector3[tileCount];
            Vector3[] axisV = new Vector3[tileCount];
            int[] sheetOf = new int[tileCount];
            int[] order = new int[tileCount];
            float[] facing = new float[tileCount];
            // The direction sheets are seeded toward: windward when it is nonzero, otherwise the
            // sum of the tiles' net normals, otherwise up.
            Vector3 lead = ((windward.sqrMagnitude > 1E-06f) ? windward.normalized : Vector3.zero);
            if (lead == Vector3.zero)
            {
                Vector3 sum = Vector3.zero;
                for (int c = 0; c < components; c++)
                {
                    if (tileOf[c] >= 0)
                    {
                        sum += componentNormal[c];
                    }
                }
                lead = sum.sqrMagnitude > 1E-09f ? sum.normalized : Vector3.up;
            }
            for (int k = 0; k < tileCount; k++)
            {
                sheetOf[k] = -1;
                order[k] = k;
                // The value is negated so that the ascending Array.Sort, which reorders order
                // together with the keys, puts the tiles that face lead most first.
                facing[k] = -Vector3.Dot(normal[k], lead);
            }
            Array.Sort(facing, order);
            Heap heap = new Heap();
            Dictionary<long, int> occupied = new Dictionary<long, int>();
            // The occupied map is cleared for each new sheet and stores one tile per cell of half
            // a pitch. clear is the 2D distance under which another placed tile counts as
            // blocking.
            float occupiedCell = 0.5f * pitch;
            float clear = 0.8f * pitch;
            List<int> near = new List<int>();
            int sheets = 0;
            for (int o = 0; o < tileCount; o++)
            {
                // Seeds are taken in facing order. Each tile not yet placed starts a new sheet at
                // the origin, with a frame built from its own normal.
                int seed = order[o];
                if (sheetOf[seed] >= 0)
                {
                    continue;
                }
                int sheet = sheets++;
                occupied.Clear();
                heap.Clear();
                Frame(normal[seed], out axisU[seed], out axisV[seed]);
                pos[seed] = Vector2.zero;
                heap.Push(0f, seed, -1);
                // Dijkstra-like growth: the heap yields the entry with the shortest accumulated 3D
                // path. A tile can be pushed several times, so entries for tiles that are already
                // placed are skipped.
                while (heap.Count > 0)
                {
                    heap.Pop(out var dist, out var tile, out var from);
                    if (sheetOf[tile] >= 0)
                    {
                        continue;
                    }
                    Vector2 p = Vector2.zero;
                    Vector3 eu = axisU[tile];
                    Vector3 ev = axisV[tile];
                    if (from >= 0)
                    {
                        // The tile is placed at its parent's position plus the offset, with the
                        // parent's frame transported onto its normal. If Occupied rejects the
                        // spot, the tile stays unplaced; another neighbour may still push it, or
                        // it may later seed its own sheet.
                        p = pos[from] + Offset(from, tile, center, normal, axisU[from], axisV[from], out eu, out ev);
                        if (Occupied(occupied, pos, center, tile, p, occupiedCell, clear, reach))
                        {
                            continue;
                        }
                    }
                    sheetOf[tile] = sheet;
                    pos[tile] = p;
                    axisU[tile] = eu;
                    axisV[tile] = ev;
                    // A later tile in the same cell overwrites the earlier one, so Occupied sees
                    // only the most recent tile in each cell.
                    occupied[Cell2(p, occupiedCell)] = tile;
                    grid.Near(center, tile, reach, near);
                    for (int j = 0; j < near.Count; j++)
                    {
                        int other = near[j];
                        // Only unplaced neighbours within reach whose normals make a strictly
                        // positive dot product are pushed; the negated test also rejects a NaN dot
                        // product. Each is pushed with the path length so far plus the distance
                        // between centres.
                        if (sheetOf[other] < 0 && !(Vector3.Dot(normal[other], normal[tile]) <= 0f))
                        {
                            heap.Push(dist + (center[other] - center[tile]).magnitude, other, tile);
                        }
                    }
                }
            }
            // Builds the links as compact lists: the links of tile k are at positions linkStart[k]
            // up to linkStart[k + 1]. A link needs the same sheet, facing normals, and a layout
            // within half a pitch of the expected offset (0.25 pitch² on the squared value, so 0.1
            // for a pitch of 0.2).
            int[] linkStart = new int[tileCount + 1];
            List<int> linkTo = new List<int>(tileCount * 6);
            List<Vector2> linkOffset = new List<Vector2>(tileCount * 6);
            for (int k = 0; k < tileCount; k++)
            {
                linkStart[k] = linkTo.Count;
                grid.Near(center, k, reach, near);
                for (int j = 0; j < near.Count; j++)
                {
                    int other = near[j];
                    if (sheetOf[other] == sheetOf[k] && !(Vector3.Dot(normal[other], normal[k]) <= 0f))
                    {
                        // The offset is measured from k's own frame, so k to other and other to k
                        // are stored as two separate directed links.
                        Vector2 offset = Offset(k, other, center, normal, axisU[k], axisV[k], out var _, out var _);
                        Vector2 drift = pos[other] - pos[k] - offset;
                        if (!(drift.sqrMagnitude > 0.25f * pitch * pitch))
                        {
                            linkTo.Add(other);
                            linkOffset.Add(offset);
                        }
                    }
                }
            }
            linkStart[tileCount] = linkTo.Count;
            // The before and after misfit figures feed only the log line.
            float misfitBefore = Misfit(pos, linkStart, linkTo, linkOffset, pitch, out var worstBefore);
            Relax(pos, linkStart, linkTo, linkOffset, RelaxPasses);
            float misfitAfter = Misfit(pos, linkStart, linkTo, linkOffset, pitch, out var worstAfter);
            List<Vector2> sheetMin = new List<Vector2>(sheets);
            List<Vector2> sheetMax = new List<Vector2>(sheets);
            for (int s = 0; s < sheets; s++)
            {
                sheetMin.Add(new Vector2(float.MaxValue, float.MaxValue));
                sheetMax.Add(new Vector2(float.MinValue, float.MinValue));
            }
            for (int k = 0; k < tileCount; k++)
            {
                sheetMin[sheetOf[k]] = Vector2.Min(sheetMin[sheetOf[k]], pos[k]);
                sheetMax[sheetOf[k]] = Vector2.Max(sheetMax[sheetOf[k]], pos[k]);
            }
            // Each sheet's bounding box is padded by 1.5 pitch on every side before packing.
            float border = 1.5f * pitch;
            Vector2[] sheetShift = new Vector2[sheets];
            int[] sheetOrder = new int[sheets];
            float[] sheetKey = new float[sheets];
            float sheetArea = 0f;
            float widest = 0f;
            for (int s = 0; s < sheets; s++)
            {
                Vector2 extent = sheetMax[s] - sheetMin[s] + new Vector2(2f * border, 2f * border);
                sheetOrder[s] = s;
                // The key is the negated height, so the ascending sort packs the tallest sheets
                // first.
                sheetKey[s] = -extent.y;
                sheetArea += extent.x * extent.y;
                widest = Mathf.Max(widest, extent.x);
            }
            Array.Sort(sheetKey, sheetOrder);
            // Rows are at least as wide as the widest sheet, and otherwise 1.3 times the square
            // root of the total padded area. For example, an area of 100 with a widest sheet of 5
            // gives rows 13 wide.
            float rowWidth = Mathf.Max(widest, 1.3f * Mathf.Sqrt(sheetArea));
            float rowX = 0f;
            float rowY = 0f;
            float rowHeight = 0f;
            float width = 0f;
            for (int o = 0; o < sheets; o++)
            {
                int s = sheetOrder[o];
                Vector2 extent = sheetMax[s] - sheetMin[s] + new Vector2(2f * border, 2f * border);
                // Shelf packing: a sheet that would overflow the row starts a new row, unless the
                // row is still empty; an empty row accepts any sheet.
                if (rowX > 0f && rowX + extent.x > rowWidth)
                {
                    rowX = 0f;
                    rowY += rowHeight;
                    rowHeight = 0f;
                }
                // The shift moves the sheet's minimum corner to the current row position, inset by
                // the border.
                sheetShift[s] = new Vector2(rowX + border, rowY + border) - sheetMin[s];
                rowX += extent.x;
                rowHeight = Mathf.Max(rowHeight, extent.y);
                width = Mathf.Max(width, rowX);
            }
            float height = rowY + rowHeight;
            float[] scale = new float[tileCount];
            Vector2[] placed = new Vector2[tileCount];
            // Buckets of 1.5 pitch hold linked lists of tiles by their packed position;
            // nextInBucket chains the tiles that share a bucket.
            float bucket = 1.5f * pitch;
            Dictionary<long, int> buckets = new Dictionary<long, int>(tileCount);
            int[] nextInBucket = new int[tileCount];
            for (int k = 0; k < tileCount; k++)
            {
                scale[k] = 1f;
                placed[k] = sheetShift[sheetOf[k]] + pos[k];
                long key = Cell2(placed[k], bucket);
                nextInBucket[k] = buckets.TryGetValue(key, out var first) ? first : -1;
                buckets[key] = k;
            }
            for (int k = 0; k < tileCount; k++)
            {
                int bx = Mathf.FloorToInt(placed[k].x / bucket);
                int by = Mathf.FloorToInt(placed[k].y / bucket);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        // Uses the same key packing as Cell2, applied to the neighbouring bucket.
                        if (!buckets.TryGetValue(((long)(bx + dx) << 32) ^ ((long)(by + dy) & 0xFFFFFFFFu), out var j))
                        {
                            continue;
                        }
                        while (j >= 0)
                        {
                            // The j > k test handles each pair once, and the scale change is
                            // applied to both tiles.
                            if (j > k)
                            {
                                Vector2 gap = placed[j] - placed[k];
                                int link = linkStart[k];
                                while (link < linkStart[k + 1] && linkTo[link] != j)
                                {
                                    link++;
                                }
                                float room = radius[k] + radius[j];
                                float fit;
                                if (link >= linkStart[k + 1])
                                {
                                    // Unlinked pair: fit is the distance over 0.9 times the sum of
                                    // the radii. For radii 0.1 and 0.1 and a gap of 0.15, fit =
                                    // 0.15 / 0.18 ≈ 0.83, so both scales drop to at most 0.83.
                                    fit = gap.magnitude / (LooseRoom * room);
                                }
                                else
                                {
                                    // Linked pair: fit is the smaller of the gap's projection on
                                    // the expected offset over that offset's squared length, and
                                    // the distance over 0.7 times the radii. For an offset of
                                    // (0.2, 0), a gap of (0.18, 0) and radii of 0.1: 0.036 / 0.04
                                    // = 0.9 against 0.18 / 0.14 ≈ 1.29, so fit = 0.9.
                                    float along = Vector2.Dot(gap, linkOffset[link]);
                                    fit = Mathf.Min(along / linkOffset[link].sqrMagnitude, gap.magnitude / (LinkedRoom * room));
                                }
                                if (fit < 1f)
                                {
                                    // A scale never goes below MinScale, and a tile keeps the
                                    // smallest shrink asked of it by any neighbour.
                                    float shrink = Mathf.Max(fit, MinScale);
                                    scale[k] = Mathf.Min(scale[k], shrink);
                                    scale[j] = Mathf.Min(scale[j], shrink);
                                }
                            }
                            j = nextInBucket[j];
                        }
                    }
                }
            }
            // Counts and the smallest scale are used only in the log line.
            int shrunk = 0;
            float smallest = 1f;
            for (int k = 0; k < tileCount; k++)
            {
                if (scale[k] < 0.95f)
                {
                    shrunk++;
                }
                smallest = Mathf.Min(smallest, scale[k]);
            }
            int[] tileFor = new int[components];
            for (int c = 0; c < components; c++)
            {
                tileFor[c] = tileOf[c];
                // A small non-tile component (longest edge at most 2 pitch) follows the tile
                // nearest its centre, found within three rings of grid cells; it stays -1 if none
                // is found.
                if (tileOf[c] < 0 && componentEdge[c] <= 2f * pitch)
                {
                    tileFor[c] = grid.NearestTo(center, componentCenter[c], 3);
                }
            }
            float texelsPerUnit = Mathf.Min(TexelsPerTile / pitch, (MaxSize - 2 * Margin) / Mathf.Max(width, height));
            // Adds the margin on both sides and rounds up to a multiple of four; for example, 1003
            // + 16 = 1019 becomes 1020. The result is even, so the seam texture's halved size is
            // exact.
            int texWidth = (Mathf.CeilToInt(width * texelsPerUnit) + 2 * Margin + 3) & -4;
            int texHeight = (Mathf.CeilToInt(height * texelsPerUnit) + 2 * Margin + 3) & -4;
            Vector2[] chartUv = new Vector2[vertexCount];
            Vector2[] pixel = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                int c = component[i];
                if (c < 0)
                {
                    continue;
                }
                int k = tileFor[c];
                // Large non-tile components were left at -1 above, so here each of their vertices
                // picks its own nearest tile. Vertices that still have no tile keep the UV (0, 0).
                if (k < 0 && tileOf[c] < 0 && componentEdge[c] > 2f * pitch)
                {
                    k = grid.NearestTo(center, vertices[i], 3);
                }
                if (k >= 0)
                {
                    Vector3 local = vertices[i] - center[k];
                    // The vertex's offset from the tile centre is projected onto the tile's frame,
                    // scaled by the tile's shrink, and added to its relaxed position and its
                    // sheet's shift.
                    Vector2 at = sheetShift[sheetOf[k]] + pos[k] + scale[k] * new Vector2(Vector3.Dot(local, axisU[k]), Vector3.Dot(local, axisV[k]));
                    pixel[i] = new Vector2(at.x * texelsPerUnit + Margin, at.y * texelsPerUnit + Margin);
                    chartUv[i] = new Vector2(pixel[i].x / texWidth, pixel[i].y / texHeight);
                }
            }
            // Collects the three edges of every triangle of a real tile. After sorting, equal keys
            // sit next to each other, so an edge used by only one triangle forms a run of length
            // one and is a border edge.
            long[] edges = new long[3 * triangleCount];
            int edgeCount = 0;
            for (int t = 0; t < triangleCount; t++)
            {
                int i0 = triangles[3 * t];
                int i1 = triangles[3 * t + 1];
                int i2 = triangles[3 * t + 2];
                if (tileOf[component[i0]] >= 0)
                {
                    edges[edgeCount++] = EdgeKey(i0, i1, vertexCount);
                    edges[edgeCount++] = EdgeKey(i1, i2, vertexCount);
                    edges[edgeCount++] = EdgeKey(i2, i0, vertexCount);
                }
            }
            Array.Sort(edges, 0, edgeCount);
            byte[] basePixels = new byte[texWidth * texHeight];
            for (int i = 0; i < basePixels.Length; i++)
            {
                basePixels[i] = BaseDark;
            }
            int seamWidth = texWidth / 2;
            int seamHeight = texHeight / 2;
            float[] seamPixels = new float[seamWidth * seamHeight];
            int borderEdges = 0;
            int end;
            for (int e = 0; e < edgeCount; e = end)
            {
                end = e + 1;
                while (end < edgeCount && edges[end] == edges[e])
                {
                    end++;
                }
                if (end - e == 1)
                {
                    // Decodes the key built by EdgeKey. With n = 100, the edge (7, 3) gives 307,
                    // which decodes to 307 / 100 = 3 and 307 % 100 = 7.
                    Vector2 edgeA = pixel[(int)(edges[e] / vertexCount)];
                    Vector2 edgeB = pixel[(int)(edges[e] % vertexCount)];
                    DrawLine(basePixels, texWidth, texHeight, edgeA, edgeB, 0.75f, BaseDark, BaseLight);
                    // The seam texture has half the resolution, so the pixel coordinates are
                    // halved and the line is thinner.
                    DrawLine(seamPixels, seamWidth, seamHeight, edgeA * 0.5f, edgeB * 0.5f, 0.5f);
                    borderEdges++;
                }
            }
            double ink = 0.0;
            foreach (float v in seamPixels)
            {
                ink += v;
            }
            // Expected is the total tile area in seam texels, a quarter of the base-texel count.
            // For example, an expected value of 10000 and ink of 1000 give a gain of 0.045 * 10000
            // / 1000 = 0.45.
            float expected = totalArea * texelsPerUnit * texelsPerUnit * 0.25f;
            float gain = ink > 0.0 ? Mathf.Clamp01(SeamDensity * expected / (float)ink) : 1f;
            byte[] seam = Soften(seamPixels, seamWidth, seamHeight, gain);
            ObsalorTileChart chart = new ObsalorTileChart
            {
                Tiles = tileCount,
                Sheets = sheets,
                Pitch = pitch,
                seamTexelsPerUnit = 0.5f * texelsPerUnit
            };
            // Instantiate copies the source mesh; only the uv channel is replaced, so all other
            // channels carry over.
            chart.Mesh = UnityEngine.Object.Instantiate(source);
            chart.Mesh.name = "obsalorTileChart";
            chart.Mesh.uv = chartUv;
            chart.Base = Upload(basePixels, texWidth, texHeight, "obsalorTileBase:" + source.name);
            chart.Seam = Upload(seam, seamWidth, seamHeight, "obsalorTileSeam:" + source.name);
            // Texels across one pitch; the log adds a warning when this is under MinTexelsPerTile.
            float tileTexels = pitch * texelsPerUnit;
            ObsalorBootstrap.Log("Carte de tuiles pour '" + source.name + "' : " + tileCount + " tuiles de " + (100f * pitch).ToString("F0") + " cm, " + sheets + " feuillet(s), voisines decalees de plus de 5 % du pas : " + (100f * misfitBefore).ToString("F1") + " % puis " + (100f * misfitAfter).ToString("F1") + " % apres repartition (au pire " + (100f * worstBefore).ToString("F0") + " % puis " + (100f * worstAfter).ToString("F0") + " %), " + shrunk + " tuiles retrecies de plus de 5 % (jusqu'a " + (100f * (1f - smallest)).ToString("F0") + " %), " + borderEdges + " aretes, " + texWidth + "x" + texHeight + " (" + tileTexels.ToString("F0") + " texels par tuile), " + (1000f * (Time.realtimeSinceStartup - started)).ToString("F0") + " ms" + (tileTexels < MinTexelsPerTile ? " - bouclier trop grand pour la carte, joints peu lisibles" : ""));
            return chart;
        }

        // Les composantes sont rassemblees d'un sommet du maillage a l'autre.
        private static int Find(int[] parent, int i)
        {
            // Path halving: each step points a node at its grandparent, which keeps later lookups
            // short.
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        // Cle d'arete independante du sens de parcours.
        private static long EdgeKey(int a, int b, int n)
        {
            // Gives the same key whichever order the two ends come in. It is decodable with / n
            // and % n as long as both indices are below n.
            return (a < b) ? ((long)a * n + b) : ((long)b * n + a);
        }

        // Repere droit pour une normale.
        private static void Frame(Vector3 n, out Vector3 e1, out Vector3 e2)
        {
            // The helper axis is switched when n is close to the x axis, so the cross product
            // cannot collapse. Since e1 × e2 = n, the frame (e1, e2, n) is right-handed.
            Vector3 helper = Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up;
            e1 = Vector3.Cross(n, helper).normalized;
            e2 = Vector3.Cross(n, e1);
        }

        // Transport du repere d'une tuile sur la normale de sa voisine.
        private static void Transport(Vector3 e1, Vector3 from, Vector3 to, out Vector3 f1, out Vector3 f2)
        {
            // Carries e1 across with the smallest rotation from one normal to the other, then
            // removes any part along the new normal. If almost nothing is left, a fresh frame is
            // built instead.
            Vector3 moved = Quaternion.FromToRotation(from, to) * e1;
            moved -= to * Vector3.Dot(moved, to);
            float magnitude = moved.magnitude;
            if (magnitude < 1E-05f)
            {
                Frame(to, out f1, out f2);
                return;
            }
            f1 = moved / magnitude;
            f2 = Vector3.Cross(to, f1);
        }

        // Translation par laquelle le voisin est pose contre sa tuile, moyenne des deux reperes.
        private static Vector2 Offset(int from, int k, Vector3[] center, Vector3[] normal, Vector3 e1, Vector3 e2, out Vector3 f1, out Vector3 f2)
        {
            Transport(e1, normal[from], normal[k], out f1, out f2);
            Vector3 between = center[k] - center[from];
            // Averaging the projections onto both tiles' frames makes the offset from A to B close
            // to minus the offset from B to A.
            return new Vector2(0.5f * (Vector3.Dot(between, e1) + Vector3.Dot(between, f1)), 0.5f * (Vector3.Dot(between, e2) + Vector3.Dot(between, f2)));
        }

        // Relachement : chaque tuile prend la moyenne de ce que ses voisines liees lui demandent,
        // en alternant le sens de parcours.
        private static void Relax(Vector2[] pos, int[] linkStart, List<int> linkTo, List<Vector2> linkOffset, int passes)
        {
            // Gauss-Seidel updates: positions changed earlier in a sweep are read immediately
            // later in the same sweep. Tiles without links are never moved, and a whole sheet can
            // slide because only relative offsets constrain it.
            int count = pos.Length;
            for (int pass = 0; pass < passes; pass++)
            {
                bool forward = (pass & 1) == 0;
                for (int j = 0; j < count; j++)
                {
                    int k = (forward ? j : (count - 1 - j));
                    int start = linkStart[k];
                    int stop = linkStart[k + 1];
                    if (stop != start)
                    {
                        Vector2 sum = Vector2.zero;
                        for (int l = start; l < stop; l++)
                        {
                            sum += pos[linkTo[l]] - linkOffset[l];
                        }
                        pos[k] = sum / (stop - start);
                    }
                }
            }
        }

        // Part des liens decales de plus de 5 % du pas, et le pire d'entre eux.
        private static float Misfit(Vector2[] pos, int[] linkStart, List<int> linkTo, List<Vector2> linkOffset, float pitch, out float worst)
        {
            worst = 0f;
            int bad = 0;
            for (int k = 0; k < pos.Length; k++)
            {
                for (int l = linkStart[k]; l < linkStart[k + 1]; l++)
                {
                    // The error is measured in pitches; a link is counted as bad above 0.05, that
                    // is, 5 percent of a pitch.
                    float error = (pos[linkTo[l]] - pos[k] - linkOffset[l]).magnitude / pitch;
                    worst = Mathf.Max(worst, error);
                    if (error > 0.05f)
                    {
                        bad++;
                    }
                }
            }
            return linkTo.Count > 0 ? (float)bad / linkTo.Count : 0f;
        }

        /// <summary>
        /// Puts the floored x in the high 32 bits. y is masked to 32 bits, so a negative y cannot
        /// spill into the x bits.
        /// </summary>
        private static long Cell2(Vector2 p, float size)
        {
            long cx = Mathf.FloorToInt(p.x / size);
            long cy = Mathf.FloorToInt(p.y / size);
            return (cx << 32) ^ (cy & 0xFFFFFFFFu);
        }

        // Une tuile deja posee dans le feuillet tout pres de p, mais loin de la tuile k dans l'espace.
        private static bool Occupied(Dictionary<long, int> occupied, Vector2[] pos, Vector3[] center, int k, Vector2 p, float cell, float clear, float reach)
        {
            int cx = Mathf.FloorToInt(p.x / cell);
            int cy = Mathf.FloorToInt(p.y / cell);
            // With cell = 0.5 pitch and clear = 0.8 pitch, rings = 2, so a 5x5 block of cells is
            // scanned.
            int rings = Mathf.CeilToInt(clear / cell);
            for (int dx = -rings; dx <= rings; dx++)
            {
                for (int dy = -rings; dy <= rings; dy++)
                {
                    // Rejects only when a placed tile lies within clear in 2D while its centre is
                    // farther than reach in 3D, meaning the layout has folded back onto itself.
                    // Tiles that are close in 3D may overlap.
                    if (occupied.TryGetValue(((long)(cx + dx) << 32) ^ ((long)(cy + dy) & 0xFFFFFFFFu), out var other)
                        && (pos[other] - p).sqrMagnitude < clear * clear
                        && (center[other] - center[k]).sqrMagnitude > reach * reach)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Segment de demi-largeur donnee, parcouru le long de sa plus grande composante.
        private static void DrawLine(byte[] pixels, int w, int h, Vector2 a, Vector2 b, float halfWidth, byte dark, byte light)
        {
            Vector2 delta = b - a;
            bool steep = Mathf.Abs(delta.y) > Mathf.Abs(delta.x);
            float length = delta.magnitude;
            if (length < 0.0001f)
            {
                return;
            }
            // Widening the half-width by length / |major| keeps the line's perpendicular thickness
            // constant whatever the slope.
            float stretch = length / Mathf.Max(Mathf.Abs(steep ? delta.y : delta.x), 0.0001f);
            float half = halfWidth * stretch;
            float major0 = (steep ? a.y : a.x);
            float major1 = (steep ? b.y : b.x);
            float minor0 = (steep ? a.x : a.y);
            float minor1 = (steep ? b.x : b.y);
            if (major0 > major1)
            {
                float swapMajor = major0;
                major0 = major1;
                major1 = swapMajor;
                float swapMinor = minor0;
                minor0 = minor1;
                minor1 = swapMinor;
            }
            float slope = (minor1 - minor0) / Mathf.Max(major1 - major0, 0.0001f);
            int first = Mathf.Max(0, Mathf.FloorToInt(major0));
            int last = Mathf.Min((steep ? h : w) - 1, Mathf.FloorToInt(major1));
            int across = (steep ? w : h);
            for (int i = first; i <= last; i++)
            {
                float along = Mathf.Clamp(i + 0.5f, major0, major1);
                float middle = minor0 + (along - major0) * slope;
                // cover is the part of pixel column i inside the segment along the major axis, so
                // the end pixels are drawn partly.
                float cover = Mathf.Clamp01(Mathf.Min(i + 1f, major1) - Mathf.Max(i, major0));
                int lo = Mathf.FloorToInt(middle - half - 0.5f);
                int hi = Mathf.FloorToInt(middle + half + 0.5f);
                for (int j = lo; j <= hi; j++)
                {
                    if (j >= 0 && j < across)
                    {
                        // For a horizontal line with halfWidth 0.75 and its middle at 10.5: row 10
                        // gets weight 1, and rows 9 and 11 get 0.25, which becomes 69 + 186 * 0.25
                        // = 115.
                        float weight = Mathf.Clamp01(half + 0.5f - Mathf.Abs(j + 0.5f - middle)) * cover;
                        if (!(weight <= 0f))
                        {
                            int index = (steep ? (i * w + j) : (j * w + i));
                            byte value = (byte)(dark + (light - dark) * Mathf.Min(1f, weight));
                            // Max blending keeps crossing or repeated lines from adding up past a
                            // single line's value.
                            if (value > pixels[index])
                            {
                                pixels[index] = value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as the byte version, but it stores the raw weight from 0 to 1, again keeping
        /// the maximum.
        /// </summary>
        private static void DrawLine(float[] pixels, int w, int h, Vector2 a, Vector2 b, float halfWidth)
        {
            Vector2 delta = b - a;
            bool steep = Mathf.Abs(delta.y) > Mathf.Abs(delta.x);
            float length = delta.magnitude;
            if (length < 0.0001f)
            {
                return;
            }
            float stretch = length / Mathf.Max(Mathf.Abs(steep ? delta.y : delta.x), 0.0001f);
            float half = halfWidth * stretch;
            float major0 = (steep ? a.y : a.x);
            float major1 = (steep ? b.y : b.x);
            float minor0 = (steep ? a.x : a.y);
            float minor1 = (steep ? b.x : b.y);
            if (major0 > major1)
            {
                float swapMajor = major0;
                major0 = major1;
                major1 = swapMajor;
                float swapMinor = minor0;
                minor0 = minor1;
                minor1 = swapMinor;
            }
            float slope = (minor1 - minor0) / Mathf.Max(major1 - major0, 0.0001f);
            int first = Mathf.Max(0, Mathf.FloorToInt(major0));
            int last = Mathf.Min((steep ? h : w) - 1, Mathf.FloorToInt(major1));
            int across = (steep ? w : h);
            for (int i = first; i <= last; i++)
            {
                float along = Mathf.Clamp(i + 0.5f, major0, major1);
                float middle = minor0 + (along - major0) * slope;
                float cover = Mathf.Clamp01(Mathf.Min(i + 1f, major1) - Mathf.Max(i, major0));
                int lo = Mathf.FloorToInt(middle - half - 0.5f);
                int hi = Mathf.FloorToInt(middle + half + 0.5f);
                for (int j = lo; j <= hi; j++)
                {
                    if (j >= 0 && j < across)
                    {
                        float weight = Mathf.Clamp01(half + 0.5f - Mathf.Abs(j + 0.5f - middle)) * cover;
                        int index = (steep ? (i * w + j) : (j * w + i));
                        if (weight > pixels[index])
                        {
                            pixels[index] = weight;
                        }
                    }
                }
            }
        }

        // Flou [1 2 1]/4 horizontal puis vertical, mis a l'echelle par gain.
        private static byte[] Soften(float[] raw, int w, int h, float gain)
        {
            float[] blurred = new float[raw.Length];
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    // Indices are clamped at the borders, so edge pixels reuse themselves as their
                    // missing neighbour.
                    float left = raw[row + Mathf.Max(x - 1, 0)];
                    float right = raw[row + Mathf.Min(x + 1, w - 1)];
                    blurred[row + x] = 0.25f * (left + right) + 0.5f * raw[row + x];
                }
            }
            byte[] result = new byte[raw.Length];
            float factor = 255f * gain;
            for (int y = 0; y < h; y++)
            {
                int below = Mathf.Min(y + 1, h - 1) * w;
                int above = Mathf.Max(y - 1, 0) * w;
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    float value = 0.25f * (blurred[below + x] + blurred[above + x]) + 0.5f * blurred[row + x];
                    // Weights and gain are at most 1, so the result fits a byte; the + 0.5 rounds
                    // and the cap at 255 guards the top value.
                    result[row + x] = (byte)Mathf.Min(255f, value * factor + 0.5f);
                }
            }
            return result;
        }

        private static Texture2D Upload(byte[] pixels, int w, int h, string name)
        {
            Texture2D texture;
            // Falls back to RGB24 with the values in the red channel only, when the R8 format is
            // not supported.
            if (SystemInfo.SupportsTextureFormat(TextureFormat.R8))
            {
                texture = new Texture2D(w, h, TextureFormat.R8, mipChain: true, linear: true);
                texture.LoadRawTextureData(Pad(pixels, w, h, 1));
            }
            else
            {
                byte[] rgb = new byte[w * h * 3];
                for (int i = 0; i < pixels.Length; i++)
                {
                    rgb[3 * i] = pixels[i];
                }
                texture = new Texture2D(w, h, TextureFormat.RGB24, mipChain: true, linear: true);
                texture.LoadRawTextureData(Pad(rgb, w, h, 3));
            }
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            // Only level 0 holds data. Apply with updateMipmaps regenerates the lower levels from
            // it, and makeNoLongerReadable drops the CPU copy.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>
        /// Allocates the byte size of a full mip chain down to 1x1 and fills only level 0. For 8x4
        /// with one channel, that is 32 + 8 + 2 + 1 = 43 bytes.
        /// </summary>
        private static byte[] Pad(byte[] level0, int w, int h, int channels)
        {
            long total = 0L;
            int mw = w;
            int mh = h;
            while (true)
            {
                total += (long)mw * mh * channels;
                if (mw == 1 && mh == 1)
                {
                    break;
                }
                mw = Mathf.Max(1, mw >> 1);
                mh = Mathf.Max(1, mh >> 1);
            }
            byte[] result = new byte[total];
            Buffer.BlockCopy(level0, 0, result, 0, level0.Length);
            return result;
        }

        // Grille spatiale des centres de tuiles : listes chainees par case.
        private sealed class Grid
        {
            public readonly float Cell;
            private readonly int[] next;
            private readonly Dictionary<long, int> head = new Dictionary<long, int>();

            /// <summary>
            /// Each cell's list is built by prepending, so head holds the last index inserted into
            /// a cell and next chains back through the earlier ones.
            /// </summary>
            public Grid(Vector3[] points, float cell)
            {
                Cell = Mathf.Max(cell, 0.0001f);
                next = new int[points.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    long key = Key(Coord(points[i].x), Coord(points[i].y), Coord(points[i].z));
                    next[i] = head.TryGetValue(key, out var first) ? first : -1;
                    head[key] = i;
                }
            }

            private int Coord(float v)
            {
                return Mathf.FloorToInt(v / Cell);
            }

            private static long Key(int x, int y, int z)
            {
                // Packs the low 21 bits of each cell coordinate into one long; cells whose
                // coordinates differ by a multiple of 2^21 share a list.
                return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
            }

            /// <summary>
            /// Searches only the 27 cells around point k, and returns float.MaxValue when no other
            /// point is there.
            /// </summary>
            public float NearestOther(Vector3[] points, int k)
            {
                Vector3 p = points[k];
                int cx = Coord(p.x);
                int cy = Coord(p.y);
                int cz = Coord(p.z);
                float best = float.MaxValue;
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!head.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out var j))
                            {
                                continue;
                            }
                            for (; j >= 0; j = next[j])
                            {
                                if (j != k)
                                {
                                    best = Mathf.Min(best, (points[j] - p).sqrMagnitude);
                                }
                            }
                        }
                    }
                }
                return (best < float.MaxValue) ? Mathf.Sqrt(best) : best;
            }

            /// <summary>
            /// The result list is cleared and refilled on each call; Build reuses one list for
            /// this. The distance check keeps only points within radius.
            /// </summary>
            public void Near(Vector3[] points, int k, float radius, List<int> result)
            {
                result.Clear();
                Vector3 p = points[k];
                int cx = Coord(p.x);
                int cy = Coord(p.y);
                int cz = Coord(p.z);
                float radiusSq = radius * radius;
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!head.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out var j))
                            {
                                continue;
                            }
                            for (; j >= 0; j = next[j])
                            {
                                if (j != k && (points[j] - p).sqrMagnitude <= radiusSq)
                                {
                                    result.Add(j);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Ring 1 scans the full 3x3x3 block; each later ring scans only its outer shell. The
            /// search stops once the best point lies within ring * Cell and returns -1 if nothing
            /// is found within rings.
            /// </summary>
            public int NearestTo(Vector3[] points, Vector3 p, int rings)
            {
                int cx = Coord(p.x);
                int cy = Coord(p.y);
                int cz = Coord(p.z);
                int best = -1;
                float bestSq = float.MaxValue;
                for (int ring = 1; ring <= rings; ring++)
                {
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        for (int dy = -ring; dy <= ring; dy++)
                        {
                            for (int dz = -ring; dz <= ring; dz++)
                            {
                                if (ring > 1 && Mathf.Abs(dx) < ring && Mathf.Abs(dy) < ring && Mathf.Abs(dz) < ring)
                                {
                                    continue;
                                }
                                if (!head.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out var j))
                                {
                                    continue;
                                }
                                for (; j >= 0; j = next[j])
                                {
                                    float distanceSq = (points[j] - p).sqrMagnitude;
                                    if (distanceSq < bestSq)
                                    {
                                        bestSq = distanceSq;
                                        best = j;
                                    }
                                }
                            }
                        }
                    }
                    if (best >= 0 && bestSq <= ring * Cell * ring * Cell)
                    {
                        break;
                    }
                }
                return best;
            }
        }

        // File de priorite (tas binaire) par distance parcourue depuis la graine du feuillet.
        private sealed class Heap
        {
            private float[] dist = new float[256];
            private int[] tile = new int[256];
            private int[] from = new int[256];

            public int Count { get; private set; }

            public void Clear() { Count = 0; }

            /// <summary>
            /// Arrays double when full, starting from 256. Sifting up stops on equal keys, so an
            /// entry never moves above one with the same distance.
            /// </summary>
            public void Push(float d, int t, int f)
            {
                if (Count == dist.Length)
                {
                    Array.Resize(ref dist, Count * 2);
                    Array.Resize(ref tile, Count * 2);
                    Array.Resize(ref from, Count * 2);
                }
                int slot = Count++;
                while (slot > 0)
                {
                    int parent = slot - 1 >> 1;
                    if (dist[parent] <= d)
                    {
                        break;
                    }
                    dist[slot] = dist[parent];
                    tile[slot] = tile[parent];
                    from[slot] = from[parent];
                    slot = parent;
                }
                dist[slot] = d;
                tile[slot] = t;
                from[slot] = f;
            }

            /// <summary>
            /// Takes the root, then sifts the last entry down from the top. Callers check Count
            /// before calling, since an empty heap is not handled here.
            /// </summary>
            public void Pop(out float d, out int t, out int f)
            {
                d = dist[0];
                t = tile[0];
                f = from[0];
                int last = --Count;
                if (last == 0)
                {
                    return;
                }
                float lastDist = dist[last];
                int lastTile = tile[last];
                int lastFrom = from[last];
                int i = 0;
                while (true)
                {
                    int child = 2 * i + 1;
                    if (child >= last)
                    {
                        break;
                    }
                    if (child + 1 < last && dist[child + 1] < dist[child])
                    {
                        child++;
                    }
                    if (dist[child] >= lastDist)
                    {
                        break;
                    }
                    dist[i] = dist[child];
                    tile[i] = tile[child];
                    from[i] = from[child];
                    i = child;
                }
                dist[i] = lastDist;
                tile[i] = lastTile;
                from[i] = lastFrom;
            }
        }
    }
}
