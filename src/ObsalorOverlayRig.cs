using UnityEngine;

namespace Obsalor
{
    public static class ObsalorOverlayRig
    {
        /// <summary>
        /// The part-space box around the part's active renderers; false when it has none.
        /// </summary>
        public static bool MeasurePartBounds(Part part, out Vector3 min, out Vector3 max)
        {
            min = max = Vector3.zero;
            bool any = false;
            foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled) continue;
                Bounds b = renderer.bounds;
                // The eight corners of the world box, brought into part space.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = part.transform.InverseTransformPoint(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    min = any ? Vector3.Min(min, corner) : corner;
                    max = any ? Vector3.Max(max, corner) : corner;
                    any = true;
                }
            }
            return any;
        }
    }
}
