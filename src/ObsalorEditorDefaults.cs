using System.Collections.Generic;
using UnityEngine;

namespace Obsalor
{
    /// <summary>
    /// Designer preset handling: parts created in the editor that carry the burn module
    /// get its default preset applied.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class ObsalorEditorDefaults : MonoBehaviour
    {
        private void Start()
        {
            // Paired with the removal in OnDestroy so the handler is not called after this
            // behaviour is gone.
            GameEvents.onEditorPartEvent.Add(OnPartEvent);
        }

        private void OnDestroy()
        {
            GameEvents.onEditorPartEvent.Remove(OnPartEvent);
        }

        private void OnPartEvent(ConstructionEventType type, Part part)
        {
            // Only fresh parts get the preset. Attach, move and other editor events leave existing
            // settings alone.
            if (type != ConstructionEventType.PartCreated || part == null)
            {
                return;
            }
            ModuleObsalorBurn burner = part.FindModuleImplementing<ModuleObsalorBurn>();
            if (burner != null)
            {
                burner.ApplyDefaultPreset();
            }
        }
    }
}
