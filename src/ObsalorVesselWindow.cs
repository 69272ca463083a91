/*
 * Runs a single editor-only window that surveys the vessel's burn modules and applies presets, a
 * tile shield or an affected-by trigger to all of them through ObsalorVesselStyle. Toggle creates
 * the shared instance on first use and flips its visibility. Survey condenses the modules into a
 * few cached fields, which DrawWindow reads. Survey reruns every quarter second while the window
 * is open and again straight after each change, so the labels follow the vessel. OnGUI also holds
 * an editor control lock while the mouse is over the window, and gives it up when the window
 * closes, leaves the editor scene or is destroyed.
 */
using System;
using System.Collections.Generic;
using KSP.Localization;
using UnityEngine;

namespace Obsalor
{
    /// <summary>
    /// Applies burn styles to the whole vessel at once rather than one module at a time. The tile shield is asked for once, beneath the tile presets,
    /// and the reported count is the number of parts a change was actually applied to.
    /// </summary>
    public class ObsalorVesselWindow : MonoBehaviour
    {
        /// <summary>
        /// Used both as the GameObject's name and as the input lock id, so ReleaseLock removes
        /// exactly the lock that OnGUI set.
        /// </summary>
        private const string LockId = "ObsalorVesselWindow";

        /// <summary>
        /// Created by Toggle; OnDestroy clears it only when the destroyed component is this one.
        /// </summary>
        private static ObsalorVesselWindow instance;

        /// <summary>
        /// A height of zero lets GUILayout.Window size the window to its contents.
        /// </summary>
        private Rect windowRect = new Rect(560f, 120f, 340f, 0f);

        private bool visible;

        private bool inputLocked;

        private Vector2 presetScroll;

        private string status = "";

        /// <summary>
        /// Copied from status only during the Layout event, so Layout and Repaint draw the same set
        /// of controls.
        /// </summary>
        private string shownStatus = "";

        private float statusUntil;

        /// <summary>
        /// A scratch buffer that Collect fills and Survey empties again, so only the summary fields
        /// outlive a survey.
        /// </summary>
        private readonly List<ModuleObsalorBurn> modules = new List<ModuleObsalorBurn>();

        private int partCount;

        /// <summary>
        /// Passed to every preset application. It keeps its last value when the tiles disagree or
        /// when there are none.
        /// </summary>
        private string shield = "Flight15";

        /// <summary>
        /// Null means the parts carry different presets, or that there are no parts.
        /// </summary>
        private string commonPreset;

        private string commonAffected;

        private string[] affectedLabels;

        private bool anyPreview;

        private bool anyTiles;

        /// <summary>
        /// Like shownStatus, this is latched during Layout so the shield row cannot appear or
        /// vanish between Layout and Repaint.
        /// </summary>
        private bool showShield;

        private float nextSurvey;

        public static void Toggle()
        {
            if (instance == null)
                instance = new GameObject(LockId).AddComponent<ObsalorVesselWindow>();

            instance.visible = !instance.visible;

            // Surveys at once, so the first draw shows the current vessel rather than stale
            // values.
            if (instance.visible)
                instance.Survey();
            else
                instance.ReleaseLock();
        }

        private void Update()
        {
            // For example, a survey at 10.0 s sets the next one for 10.25 s.
            if (visible && Time.realtimeSinceStartup >= nextSurvey)
                Survey();
        }

        /// <summary>What the vessel now carries: counted, the common preset and trigger noted, and the shield its tiles chose.
        /// The shield is adopted only when all tiles agree on it.</summary>
        private void Survey()
        {
            nextSurvey = Time.realtimeSinceStartup + 0.25f;

            ObsalorVesselStyle.Collect(modules);

            partCount = modules.Count;
            // Seeded from the first module; the loop below sets it to null at the first mismatch.
            commonPreset = partCount > 0 ? modules[0].presetName : null;
            commonAffected = partCount > 0 ? modules[0].affectedBy : null;
            anyPreview = ObsalorPreview.Active;

            string remembered = null;
            bool disagrees = false;

            foreach (ModuleObsalorBurn module in modules)
            {
                if (module.presetName != commonPreset) commonPreset = null;
                if (module.affectedBy != commonAffected) commonAffected = null;

                // Only modules using the "Tiles" preset take part in the shield check.
                if (module.presetName == "Tiles")
                {
                    if (remembered == null)
                        remembered = module.tileShield;
                    else if (remembered != module.tileShield)
                        disagrees = true;
                }
            }

            anyTiles = remembered != null;
            // With two tile parts on different shields, anyTiles is true but shield keeps its
            // earlier value.
            if (anyTiles && !disagrees) shield = remembered;

            modules.Clear();
        }

        private void OnGUI()
        {
            if (!visible) return;

            // The window is only meaningful in the editor, so any other scene hides it and frees
            // the lock.
            if (!HighLogic.LoadedSceneIsEditor)
            {
                visible = false;
                ReleaseLock();
                return;
            }

            GUI.skin = HighLogic.Skin;
            windowRect = GUILayout.Window(GetInstanceID(), windowRect, DrawWindow, Localizer.Format("#LOC_Obsalor_Vessel_Title"));

            // Input uses a bottom-left origin and GUI uses top-left, so y is flipped: on a
            // 1080-pixel screen a mouse y of 1000 becomes 80.
            bool hovered = windowRect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));

            // The lock changes only when hovering starts or stops, not on every frame.
            if (hovered && !inputLocked)
            {
                InputLockManager.SetControlLock(ControlTypes.EDITOR_LOCK, LockId);
                inputLocked = true;
            }
            else if (!hovered && inputLocked)
                ReleaseLock();
        }

        private void DrawWindow(int id)
        {
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_Vessel_Intro"));

            if (partCount == 0)
                GUILayout.Label(Localizer.Format("#LOC_Obsalor_Vessel_Empty"));
            else
                GUILayout.Label(Localizer.Format("#LOC_Obsalor_Vessel_Current",
                    commonPreset != null ? ObsalorKeys.PresetLabel(commonPreset) : Localizer.Format("#LOC_Obsalor_Vessel_Mixed"), partCount));

            GUILayout.Space(6f);
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_Win_Presets"));

            string[] builtins = ObsalorKeys.BuiltInPresets;

            // Lays the built-ins out in rows of three; seven presets give rows of 3, 3 and 1.
            for (int start = 0; start < builtins.Length; start += 3)
            {
                GUILayout.BeginHorizontal();

                for (int i = start; i < builtins.Length && i < start + 3; i++)
                    PresetButton(builtins[i]);

                GUILayout.EndHorizontal();
            }

            if (Event.current.type == EventType.Layout)
                showShield = anyTiles;

            if (showShield)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Localizer.Format("#LOC_Obsalor_TileShield"), GUILayout.Width(110f));

                string[] options = ObsalorKeys.ShieldOptions;
                // Falls back to the first option when IndexOf returns -1 for an unknown shield.
                int selected = Mathf.Max(0, Array.IndexOf(options, shield));
                int picked = GUILayout.Toolbar(selected, ObsalorKeys.ShieldDisplay());
                GUILayout.EndHorizontal();

                if (picked != selected)
                {
                    shield = options[picked];
                    int applied = ObsalorVesselStyle.ApplyShield(shield);
                    // Unlike the other actions, nothing is reported when no part changed.
                    if (applied > 0)
                        Say(Localizer.Format("#LOC_Obsalor_Vessel_Applied", ObsalorKeys.PresetLabel("Tiles"), applied));
                    Survey();
                }
            }

            GUILayout.Space(6f);
            GUILayout.Label(Localizer.Format("#LOC_Obsalor_AffectedBy"));

            if (affectedLabels == null)
                affectedLabels = ObsalorKeys.AffectedDisplay();

            // Passing -1 shows no cell selected when the parts disagree; the check below ignores a
            // -1 result.
            int before = commonAffected != null ? Array.IndexOf(ObsalorKeys.AffectedOptions, commonAffected) : -1;
            int affected = GUILayout.SelectionGrid(before, affectedLabels, 2);

            if (affected != before && affected >= 0)
            {
                int applied = ObsalorVesselStyle.ApplyAffected(ObsalorKeys.AffectedOptions[affected]);
                Say(applied > 0
                    ? Localizer.Format("#LOC_Obsalor_Vessel_Applied", affectedLabels[affected], applied)
                    : Localizer.Format("#LOC_Obsalor_Vessel_Empty"));
                Survey();
            }

            IList<ObsalorBurnStyle> all = ObsalorUserPresets.All;

            if (all.Count > 0)
            {
                GUILayout.Space(6f);
                GUILayout.Label(Localizer.Format("#LOC_Obsalor_Win_UserPresets"));

                // The list shows at most five rows before scrolling: three presets give 98 pixels,
                // and eight are capped at 158.
                int shown = Mathf.Min(all.Count, 5);
                presetScroll = GUILayout.BeginScrollView(presetScroll, GUILayout.Height(shown * 30f + 8f));

                for (int i = 0; i < all.Count; i++)
                    PresetButton(ObsalorKeys.UserPresetKey(all[i].name));

                GUILayout.EndScrollView();
            }

            GUILayout.Space(6f);

            if (GUILayout.Button(Localizer.Format(anyPreview ? "#LOC_Obsalor_PreviewHide" : "#LOC_Obsalor_PreviewShow")))
            {
                ObsalorPreview.Toggle();
                Survey();
            }

            if (Event.current.type == EventType.Layout)
                shownStatus = Time.realtimeSinceStartup < statusUntil ? status : "";

            if (!string.IsNullOrEmpty(shownStatus))
                GUILayout.Label(shownStatus);

            GUILayout.Space(8f);

            if (GUILayout.Button(Localizer.Format("#LOC_Obsalor_Win_Close")))
            {
                visible = false;
                ReleaseLock();
            }

            // Called last, so the buttons above receive their clicks before the window is dragged.
            GUI.DragWindow();
        }

        private void PresetButton(string key)
        {
            string label = ObsalorKeys.PresetLabel(key);

            // The "> " prefix marks the preset that every part currently shares.
            if (GUILayout.Button(commonPreset == key ? "> " + label : label))
            {
                int applied = ObsalorVesselStyle.ApplyPreset(key, shield);

                Say(applied > 0
                    ? Localizer.Format("#LOC_Obsalor_Vessel_Applied", label, applied)
                    : Localizer.Format("#LOC_Obsalor_Vessel_Empty"));

                Survey();
            }
        }

        /// <summary>Shown by the next layout pass, then dropped.</summary>
        private void Say(string message)
        {
            status = message;
            // The message stays visible for four seconds from the moment it is set.
            statusUntil = Time.realtimeSinceStartup + 4f;
        }

        private void ReleaseLock()
        {
            // Skips the removal when this window holds no lock.
            if (!inputLocked)
            {
                return;
            }

            InputLockManager.RemoveControlLock(LockId);
            inputLocked = false;
        }

        private void OnDestroy()
        {
            // Releases the lock so the editor is not left locked if the window is destroyed while
            // hovered.
            ReleaseLock();

            if (instance == this)
                instance = null;
        }
    }
}
