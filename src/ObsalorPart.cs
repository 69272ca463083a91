using System.Collections.Generic;
using UnityEngine;

namespace Obsalor
{
    /// <summary>
    /// Tracks whether a part's deployable and parachute modules are still packed.
    /// </summary>
    public class ObsalorStowage
    {
        /// <summary>
        /// Returns null when the part has no deployable or parachute module, so callers can skip
        /// tracking it; the instance is allocated only on the first match.
        /// </summary>
        public static ObsalorStowage For(Part part)
        {
            ObsalorStowage stowage = null;
            for (int i = 0; i < part.Modules.Count; i++)
            {
                PartModule module = part.Modules[i];
                var deployable = module as ModuleDeployablePart;
                var parachute = module as ModuleParachute;
                if (deployable == null && parachute == null)
                    continue;
                if (stowage == null)
                    stowage = new ObsalorStowage();
                // A module matching both types is registered only as a deployable.
                if (deployable != null)
                    stowage.deployables.Add(deployable);
                else
                    stowage.parachutes.Add(parachute);
            }
            return stowage;
        }

        readonly List<ModuleDeployablePart> deployables = new List<ModuleDeployablePart>();
        readonly List<ModuleParachute> parachutes = new List<ModuleParachute>();

        /// <summary>True while every registered deployable/parachute is packed.
        /// Destroyed modules are skipped; a module mid-deploy counts as not stowed.</summary>
        public bool IsStowed
        {
            get
            {
                for (int i = 0; i < deployables.Count; i++)
                {
                    var m = deployables[i];
                    if (m == null) continue;
                    // A deployable with useAnimation off counts as open even when its state is
                    // RETRACTED.
                    if (!m.useAnimation || m.deployState != ModuleDeployablePart.DeployState.RETRACTED)
                        return false;
                }
                for (int i = 0; i < parachutes.Count; i++)
                {
                    var m = parachutes[i];
                    if (m == null) continue;
                    ModuleParachute.deploymentStates s = m.deploymentState;
                    // ACTIVE, SEMIDEPLOYED and DEPLOYED count as open; every other parachute
                    // state counts as stowed.
                    if (s == ModuleParachute.deploymentStates.ACTIVE ||
                        s == ModuleParachute.deploymentStates.SEMIDEPLOYED ||
                        s == ModuleParachute.deploymentStates.DEPLOYED)
                        return false;
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Stowed envelope tracking. STOWED grows over sampled frames while packed;
    /// OPEN is terminal once any tracked module leaves the stowed state.
    /// </summary>
    public static class ObsalorEnvelope
    {
        public const int None = 0;
        public const int Stowed = 1;
        public const int Open = 2;

        const int RefreshEvery = 100;

        public static void Track(Part part, ObsalorStowage stowage,
            ref int state, ref Vector3 min, ref Vector3 max, ref int tick)
        {
            // A null stowage leaves the state untouched, and Open is never left once reached.
            if (stowage == null || state == Open)
                return;
            if (!stowage.IsStowed)
            {
                state = Open;
                return;
            }

            // The first call from None measures at once; after that, bounds are remeasured on
            // every 100th call while Stowed.
            if (state == Stowed && ++tick < RefreshEvery)
                return;
            tick = 0;

            Vector3 bMin, bMax;
            // On a failed measurement the tick is already reset, so a Stowed part waits another
            // 100 calls, while a part still in None retries on the next call.
            if (!ObsalorOverlayRig.MeasurePartBounds(part, out bMin, out bMax))
                return;
            // Union with the earlier box so the envelope only grows, e.g. an old min of (0,0,0)
            // and a new min of (-1,0.5,0) give (-1,0,0).
            if (state == Stowed)
            {
                bMin = Vector3.Min(bMin, min);
                bMax = Vector3.Max(bMax, max);
            }
            min = bMin;
            max = bMax;
            state = Stowed;
        }
    }
}
