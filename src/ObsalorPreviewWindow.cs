/*
 * Runs a single editor window that sets the preview flight direction from a circular pad and the
 * burn, temperature and stability assumptions from sliders, writing each value straight into the
 * static fields of ObsalorPreview. OnGUI lays the window out every frame, with DrawWindow and
 * DrawPad handling the controls, and it closes the preview as soon as the scene is no longer the
 * editor. Update recounts burn modules every half second for the summary labels. While the mouse
 * is over the window an editor UI control lock is held, and it is released when the mouse leaves
 * or the component is destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using KSP.Localization;

namespace Obsalor
{
    // The preview window: the pad, the click feedback marker, and the assumptions.
    public class ObsalorPreviewWindow : MonoBehaviour
    {
        /// <summary>
        /// A height of 0 lets GUILayout.Window grow the rect to fit its content.
        /// </summary>
        Rect windowRect = new Rect(920, 120, 250, 0);
        bool inputLocked;
        static ObsalorPreviewWindow instance;

        /// <summary>
        /// The same string names the GameObject and the control lock, so RemoveControlLock drops
        /// only this window's lock.
        /// </summary>
        const string LockId = "ObsalorPreviewWindow";
        const int PadSize = 168;
        /// <summary>
        /// Pad angles are rounded to steps of this many degrees.
        /// </summary>
        const float Snap = 5;

        public static void Show(bool on)
        {
            // A window is created only when none exists, so repeated Show(true) calls never stack
            // windows.
            if (on && instance == null)
            {
                var go = new GameObject(LockId);
                instance = go.AddComponent<ObsalorPreviewWindow>();
            }
            else if (!on && instance != null)
            {
                // Destroy takes effect at the end of the frame. OnDestroy then calls Set(false),
                // which returns at once because Set has already cleared Active.
                UnityEngine.Object.Destroy(instance.gameObject);
                instance = null;
            }
        }

        readonly List<ModuleObsalorBurn> modules = new List<ModuleObsalorBurn>();
        int shown, skipped;
        float nextSurvey;

        // Only counted, at low frequency.
        void Update()
        {
            // Throttles the survey to at most once every 0.5 s of real time.
            if (Time.realtimeSinceStartup < nextSurvey) return;
            nextSurvey = Time.realtimeSinceStartup + 0.5f;
            ObsalorVesselStyle.Collect(modules);
            shown = 0;
            skipped = 0;
            for (int i = 0; i < modules.Count; i++)
            {
                if (modules[i].BurnEnabled) shown++; else skipped++;
            }
            // Clearing the list after counting means the next Collect starts from an empty list,
            // while the list's storage is reused.
            modules.Clear();
        }
        void OnGUI()
        {
            // Leaving the editor closes the preview, which destroys this window, so nothing more
            // is drawn.
            if (!HighLogic.LoadedSceneIsEditor) { ObsalorPreview.Set(false); return; }

            GUI.skin = HighLogic.Skin;
            windowRect = GUILayout.Window(GetInstanceID(), windowRect, DrawWindow,
                Localizer.Format("#LOC_Obsalor_Preview_Title"));

            // Input.mousePosition counts y from the bottom and GUI rects count from the top, so y
            // is flipped before the test.
            bool over = windowRect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
            if (over && !inputLocked)
            {
                // The lock stops clicks on the window from also reaching the editor beneath it.
                InputLockManager.SetControlLock(ControlTypes.EDITOR_UI, LockId);
                inputLocked = true;
            }
            else if (!over && inputLocked) ReleaseLock();
        }
        void DrawWindow(int id)
        {
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_Preview_Wind"));
            Centered(Localizer.Format("#LOC_Obsalor_Preview_Back"));

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Reserves a fixed square for the pad, and the flexible spaces on either side centre
            // it.
            DrawPad(GUILayoutUtility.GetRect(PadSize, PadSize, GUILayout.Width(PadSize), GUILayout.Height(PadSize)));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            Centered(Localizer.Format("#LOC_Obsalor_Preview_Belly"));
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_Preview_Angles",
                ObsalorPreview.Incidence.ToString("0"), ObsalorPreview.Roll.ToString("0")));
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_Preview_PadHint"));

            GUILayout.Space(6);
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_Preview_Burn") + " : " + ObsalorPreview.Burn.ToString("P0"));
            // Burn snaps to hundredths, e.g. 0.654 → 65.4 → 65 → 0.65.
            ObsalorPreview.Burn = Mathf.Round(GUILayout.HorizontalSlider(ObsalorPreview.Burn, 0.0f, 1.0f) * 100.0f) / 100.0f;
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_Preview_Temperature") + " : " + ObsalorPreview.Temperature.ToString("0") + " K");
            // Temperature snaps to 10 K steps, e.g. 613 → 61.3 → 61 → 610.
            ObsalorPreview.Temperature = Mathf.Round(GUILayout.HorizontalSlider(ObsalorPreview.Temperature,
                ObsalorPreview.TemperatureMin, ObsalorPreview.TemperatureMax) / 10.0f) * 10.0f;
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_Preview_Stability") + " : " + ObsalorPreview.Stability.ToString("P0"));
            // Stability snaps to 0.05 steps, e.g. 0.83 × 20 = 16.6 → 17 → 0.85.
            ObsalorPreview.Stability = Mathf.Round(GUILayout.HorizontalSlider(ObsalorPreview.Stability, 0.0f, 1.0f) * 20.0f) / 20.0f;

            GUILayout.Space(6);
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_Preview_Parts", shown));
            // A single space still fills a label row, so the window keeps its height when nothing
            // is skipped.
            GUILayout.Label(skipped > 0 ? Localizer.Format("#LOC_Obsalor_Preview_Skipped", skipped) : " ");

            GUILayout.Space(6);
            if (GUILayout.Button(Localizer.Format("#LOC_Obsalor_PreviewHide")))
                ObsalorPreview.Set(false);

            // Called last so the controls above take their clicks first, and the rest of the
            // window drags it.
            GUI.DragWindow();
        }
        static void Centered(string text)
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label(text);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        // The pad: incidence 0 at the centre, 180 at the rim; roll 0 points down, towards
        // the belly label, and grows counter-clockwise.
        void DrawPad(Rect rect)
        {
            EnsureTextures();
            Vector2 centre = rect.center;
            // The radius sits 6 px inside the rect, at 78 px for a 168 px pad, matching the rim
            // drawn by EnsureTextures.
            float radius = rect.width * 0.5f - 6;
            Event e = Event.current;
            // Once MouseDown claims hotControl, drags keep updating the angles even outside the
            // pad, and SetFromPad's clamp caps them at the rim.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && rect.Contains(e.mousePosition)) { GUIUtility.hotControl = id; SetFromPad(e.mousePosition - centre, radius); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { SetFromPad(e.mousePosition - centre, radius); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    GUI.DrawTexture(rect, padTexture);
                    // Worked example: incidence 90 gives d = 39 px. Roll 0 gives (sin 0, cos 0) =
                    // (0, 1), which is below the centre because GUI y grows downward.
                    float d = ObsalorPreview.Incidence / 180.0f * radius;
                    float r = ObsalorPreview.Roll * Mathf.Deg2Rad;
                    Vector2 dot = centre + new Vector2(Mathf.Sin(r), Mathf.Cos(r)) * d;
                    GUI.DrawTexture(new Rect(dot.x - 7, dot.y - 7, 14, 14), dotTexture);
                    break;
            }
        }
        static void SetFromPad(Vector2 offset, float radius)
        {
            // Worked example: offset (0, 39) with radius 78 gives 0.5 × 180 = 90 for incidence and
            // atan2(0, 39) = 0 for roll. Offset (−39, 0) gives roll −90, so roll spans −180 to
            // 180.
            ObsalorPreview.Incidence = Mathf.Round(Mathf.Clamp01(offset.magnitude / radius) * 180.0f / Snap) * Snap;
            // Near the centre the roll is undefined, so the last roll is kept.
            if (offset.magnitude > 3) ObsalorPreview.Roll = Mathf.Round(Mathf.Atan2(offset.x, offset.y) * Mathf.Rad2Deg / Snap) * Snap;
        }

        static Texture2D padTexture, dotTexture;
        static void EnsureTextures()
        {
            // Both textures are built once, on the first draw, and shared by every window.
            if (padTexture != null && dotTexture != null) return;
            // Here size is 84 and rim is 78.
            const float size = PadSize / 2, rim = size - 6;
            var p = new Color32[PadSize * PadSize];
            for (int y = 0; y < PadSize; y++)
            for (int x = 0; x < PadSize; x++)
            {
                float ex = x + 0.5f - size, ey = y + 0.5f - size;
                float dist = Mathf.Sqrt(ex * ex + ey * ey);
                // Disc opacity fades across one pixel at the rim, which softens its edge.
                float disc = Mathf.Clamp01(rim + 0.5f - dist);
                // Brightness peaks on the rim and, at 0.7 strength, on the half-radius circle,
                // which marks incidence 90.
                float ring = Mathf.Max(Mathf.Clamp01(1.2f - Mathf.Abs(dist - rim)), 0.7f * Mathf.Clamp01(1.2f - Mathf.Abs(dist - rim * 0.5f)));
                // A faint cross along both axes, drawn only inside the rim.
                float cross = (dist < rim ? 0.3f * Mathf.Clamp01(1 - Mathf.Min(Mathf.Abs(ex), Mathf.Abs(ey))) : 0);
                float g = Mathf.Max(ring, cross);
                byte c = (byte)(40 + 180 * g);
                // Alpha takes the larger of the 0.85 disc and the ring, so the ring stays fully
                // opaque at the edge.
                p[y * PadSize + x] = new Color32(c, c, c, (byte)(255 * Mathf.Max(disc * 0.85f, ring)));
            }
            padTexture = NewTexture(PadSize, p);

            var d = new Color32[14 * 14];
            for (int y = 0; y < 14; y++)
            for (int x = 0; x < 14; x++)
            {
                float dist = Mathf.Sqrt((x + 0.5f - 7) * (x + 0.5f - 7) + (y + 0.5f - 7) * (y + 0.5f - 7));
                // The dot fades out from radius 6.5 and its colour brightens toward a core of
                // radius 4.5.
                byte a = (byte)(255 * Mathf.Clamp01(6.5f - dist));
                float g = Mathf.Clamp01(4.5f - dist);
                d[y * 14 + x] = new Color32((byte)(40 + 215 * g), (byte)(30 + 140 * g), (byte)(20 + 10 * g), a);
            }
            dotTexture = NewTexture(14, d);
        }
        static Texture2D NewTexture(int size, Color32[] pixels)
        {
            var tex = new Texture2D(size, size, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(pixels);
            // Uploads the pixels without mipmaps and drops the CPU-side copy, so the texture is no
            // longer readable.
            tex.Apply(false, true);
            return tex;
        }

        void ReleaseLock()
        {
            // Only removes a lock this window actually set.
            if (!inputLocked) return;
            InputLockManager.RemoveControlLock(LockId);
            inputLocked = false;
        }
        void OnDestroy()
        {
            ReleaseLock();
            if (instance == this) instance = null;
            // Keeps Active in step when the object is destroyed without going through Show(false),
            // for example when its scene unloads.
            ObsalorPreview.Set(false);
        }
    }
}
