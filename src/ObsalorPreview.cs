using System.Collections.Generic;
using UnityEngine;
using KSP.Localization;

namespace Obsalor
{
    // Flight-angle preview for the editor. Pick a flight direction on a 2D pad: the pad
    // centre lies along the vessel axis, the rim points straight against it, so click
    // distance sets incidence and click angle sets roll around the vessel axis.
    // The window closes when the editor is left.
    //
    // The span the vessel covers along that direction is cached, so it is not recomputed
    // on every call while the mouse drags.
    public static class ObsalorPreview
    {
        public static bool Active { get; private set; }
        public static float Incidence = 60f;
        public static float Roll;
        // Assumed conditions for the preview.
        public static float Burn = 0.65f;
        public static float Temperature = 600f;
        public static float Stability = 0.8f;
        public const float TemperatureMin = 300f;
        public const float TemperatureMax = 1000f;

        /// <summary>
        /// windowTime starts at -1 so the first call always recomputes, because
        /// realtimeSinceStartup is never negative.
        /// </summary>
        static float windowTime = -1f, windowIncidence, windowRoll, windowMin, windowRange;
        static int windowParts;
        static bool windowKnown;

        public static void Toggle() => Set(!Active);

        public static void Set(bool on)
        {
            // Outside the editor the preview can only be switched off.
            on = on && HighLogic.LoadedSceneIsEditor;
            if (Active == on) return;
            // Active is set before Show, so the Set(false) that OnDestroy makes returns early
            // instead of recursing.
            Active = on;
            ObsalorPreviewWindow.Show(on);
        }

        // The transform of the root part in the editor, or null.
        public static Transform Root
        {
            get
            {
                Part root = HighLogic.LoadedSceneIsEditor ? EditorLogic.RootPart : null;
                return root != null ? root.transform : null;
            }
        }

        // Unit vector of the flight direction: incidence off the vessel axis, rolled around it.
        public static Vector3 Direction(Transform frame)
        {
            // side is the vessel's forward axis rolled by Roll around up, so it stays
            // perpendicular to up.
            Vector3 up = frame.up, side = Quaternion.AngleAxis(Roll, up) * frame.forward;
            float a = Incidence * Mathf.Deg2Rad;
            // Incidence 0 gives up, 90 gives side and 180 gives -up. At 60 the result is 0.5·up +
            // 0.866·side.
            return (Mathf.Cos(a) * up + Mathf.Sin(a) * side).normalized;
        }

        // The span the vessel's renderers cover along the flight direction, measured from the root.
        // Recomputed at most every 0.2 s unless the angles or the part count change.
        public static bool PatternWindow(out float min, out float range)
        {
            ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
            int parts = ship != null ? ship.parts.Count : 0;
            // Exact float comparison is enough here, since the pad snaps both angles to multiples
            // of 5.
            if (Time.realtimeSinceStartup - windowTime > 0.2f || windowIncidence != Incidence || windowRoll != Roll || windowParts != parts)
            {
                windowTime = Time.realtimeSinceStartup;
                windowIncidence = Incidence;
                windowRoll = Roll;
                windowParts = parts;
                // The result stays false when there is no root, no ship, or no non-null part. In
                // those cases lo stays MaxValue and the test below fails.
                windowKnown = false;
                Transform root = Root;
                if (root != null && ship != null)
                {
                    Vector3 dir = Direction(root);
                    float lo = float.MaxValue, hi = float.MinValue;
                    List<Part> list = ship.parts;
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] == null) continue;
                        Bounds bounds = PartGeometryUtil.GetPartRendererBound(list[i]);
                        float centre = Vector3.Dot(bounds.center - root.position, dir);
                        // This projects the axis-aligned box onto dir as the sum of
                        // |dir_i|·extent_i. For dir (0,1,0) and extents (1,2,3) it gives 2.
                        float extent = Mathf.Abs(dir.x) * bounds.extents.x + Mathf.Abs(dir.y) * bounds.extents.y + Mathf.Abs(dir.z) * bounds.extents.z;
                        lo = Mathf.Min(lo, centre - extent);
                        hi = Mathf.Max(hi, centre + extent);
                    }
                    if (lo < hi)
                    {
                        // Adds a 0.1 margin on each side. For lo -2 and hi 3 this gives min -2.1
                        // and range 5.2.
                        windowMin = lo - 0.1f;
                        windowRange = hi - lo + 0.2f;
                        windowKnown = true;
                    }
                }
            }
            // When the result is false, min and range still hold the last successful span, or
            // zero, so callers must check the return value.
            min = windowMin;
            range = windowRange;
            return windowKnown;
        }
    }
}
