// Stand-in for Procedural Tiled Heatshield: on start the decal module lays a tile mesh on each of
// its hosts (separate quads with gaps, each with its own uv), with its streak children and its
// materials; its weathering darkens the tiles.
using System.Collections.Generic;
using UnityEngine;

namespace AblatorDecals
{
    public class TileHost
    {
        public GameObject Go { get; internal set; }
        public Material[] Materials { get; internal set; }
    }

    public class AblativeDecalTilesMarker : MonoBehaviour { }

    public class ModuleAblativeDecalFinish : PartModule
    {
        [KSPField] public string finish = "Black";
    }

    public class ModuleAblativeDecal : PartModule
    {
        const int Side = 4;
        const float Pitch = 0.25f, Gap = 0.02f;

        [KSPField(guiActiveEditor = true)] public float weathering = 0.5f;
        [KSPField] public Vector3 specColor = new Vector3(0.3f, 0.3f, 0.3f);
        [KSPField] public string pattern = "Hex";
        public List<TileHost> hosts = new List<TileHost>();

        void Start()
        {
            // Two hosts, one on each face of the part.
            for (int h = 0; h < 2; h++) hosts.Add(Lay(h == 0 ? 1f : -1f));
        }

        TileHost Lay(float face)
        {
            var go = new GameObject("AblativeDecalTiles");
            go.transform.parent = part.transform;
            go.AddComponent<MeshFilter>().sharedMesh = TileMesh(face);
            go.AddComponent<AblativeDecalTilesMarker>();
            var tiles = new Material(Shader.Find("KSP/Bumped Specular (Mapped)"));
            float shade = 1f - 0.6f * weathering;
            tiles.SetColor("_Color", new Color(shade, shade, shade));
            tiles.SetColor("_SpecColor", new Color(specColor.x, specColor.y, specColor.z));
            tiles.SetFloat("_Smoothness", 0.4f);
            tiles.SetFloat("_GlossMapScale", 0.6f);
            tiles.SetFloat("_Metal", 0f);
            var materials = new[] { tiles, new Material(Shader.Find("PTH/Edges")), new Material(Shader.Find("PTH/Glow")) };
            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            foreach (string child in new[] { "AblativeDecalStreaks", "AblativeDecalCrossStreaks" })
                new GameObject(child).AddComponent<MeshRenderer>().transform.parent = go.transform;
            return new TileHost { Go = go, Materials = materials };
        }

        // Side x Side square tiles in the plane z = face * 0.5, facing out, and two empty
        // sub-meshes for the last two materials.
        static Mesh TileMesh(float face)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            float size = Pitch - Gap, half = Side * Pitch / 2f;
            for (int y = 0; y < Side; y++)
                for (int x = 0; x < Side; x++)
                {
                    int first = vertices.Count;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        float cx = corner == 1 || corner == 2 ? size : 0f, cy = corner >= 2 ? size : 0f;
                        vertices.Add(new Vector3(face * (x * Pitch + cx - half), y * Pitch + cy - half, face * 0.5f));
                        uv.Add(new Vector2((x + cx / size) / Side, (y + cy / size) / Side));
                    }
                    triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
            var mesh = new Mesh { name = "AblativeDecalTiles", vertices = vertices.ToArray(), uv = uv.ToArray() };
            mesh.subMeshCount = 3;
            mesh.SetTriangles(triangles.ToArray(), 0);
            return mesh;
        }
    }
}
