/*
 * Tests the editor preview's geometry. It covers the pattern window measured along the flight
 * direction from the root part and the direction built from incidence and roll. It also covers the
 * envelope kept for deployable parts, which starts as the stowed box in part space, widens only on
 * every hundredth Track call and stays open once the part has deployed. At places a part at a
 * world height, so the expected spans can be worked by hand.
 */
using System;
using System.Linq;
using Obsalor;
using UnityEngine;
using Xunit;

public class PreviewTests
{
    static Part At(Part part, float y)
    {
        part.transform.position = new Vector3(0f, y, 0f);
        return part;
    }

    [Fact] // job 13
    public void PatternWindowIsTheShipSpanAlongTheFlightWithAMargin()
    {
        Host.Editor();
        Host.Box(At(Host.Part().part, 5f), new Vector3(-1, -2, -1), new Vector3(1, 2, 1));
        Host.Box(At(Host.Part().part, 1f), -Vector3.one, Vector3.one);
        (ObsalorPreview.Incidence, ObsalorPreview.Roll) = (0f, 0f);
        PlayerLoop.Frame(0.3f);
        // Along up from the root at 5: the root spans -2..2, the other part -5..-3.
        Assert.True(ObsalorPreview.PatternWindow(out float min, out float range));
        // The span -5..2 is 7 long, and the window reaches 0.1 past each end, giving a minimum of
        // -5.1 and a range of 7.2.
        Assert.Equal((-5.1f, 7.2f), (min, range), (a, b) => Math.Abs(a.Item1 - b.Item1) + Math.Abs(a.Item2 - b.Item2) < 1e-4f);
    }

    [Fact]
    public void DirectionIsTheIncidenceOffTheAxisRolledAroundIt()
    {
        Transform frame = new GameObject("frame").transform;
        ObsalorPreview.Roll = 90f;
        // With the frame unrotated, incidence 0 lies along the frame's up and 180 lies opposite
        // it; at a roll of 90 the 90° tilt lands on right.
        foreach (var (incidence, dir) in new[] { (0f, Vector3.up), (90f, Vector3.right), (180f, Vector3.down) })
        {
            ObsalorPreview.Incidence = incidence;
            Assert.True(ObsalorPreview.Direction(frame) == dir, incidence + "°");
        }
    }

    [Fact] // job 14
    public void StowedEnvelopeIsThePartBoxInPartSpace()
    {
        Host.Editor();
        Part part = At(Host.Add("name = ModuleParachute"), 10f);
        Host.Box(part, new Vector3(-1, -1, -1), new Vector3(1, 2, 1));
        (int state, Vector3 min, Vector3 max, int tick) = (ObsalorEnvelope.None, default, default, 0);
        ObsalorEnvelope.Track(part, ObsalorStowage.For(part), ref state, ref min, ref max, ref tick);
        // Although the part sits at height 10, the envelope holds the mesh box unshifted, so it is
        // kept in part space.
        Assert.Equal((ObsalorEnvelope.Stowed, new Vector3(-1, -1, -1), new Vector3(1, 2, 1)), (state, min, max));
    }

    [Fact]
    public void StowageCountsDeployablesWithoutAnimationAndOpenParachutesAsOpen()
    {
        Host.Editor();
        Assert.Null(ObsalorStowage.For(Host.Part().part));
        Assert.False(ObsalorStowage.For(Host.Add("name = ModuleDeployablePart\nuseAnimation = false")).IsStowed);
        Part part = Host.Add("name = ModuleParachute");
        ObsalorStowage stowage = ObsalorStowage.For(part);
        // Stepping through every deployment state in enum order, only the first and the last count
        // as stowed.
        Assert.Equal("True False False False True", string.Join(" ", Enum.GetValues<ModuleParachute.deploymentStates>().Select(s =>
        {
            part.FindModuleImplementing<ModuleParachute>().deploymentState = s;
            return stowage.IsStowed;
        })));
    }

    [Fact]
    public void EnvelopeGrowsOnlyByUnionEveryHundredthCallAndNeverLeavesOpen()
    {
        Host.Editor();
        Part part = Host.Add("name = ModuleDeployablePart");
        Mesh box = Host.Box(part, Vector3.zero, Vector3.one);
        ObsalorStowage stowage = ObsalorStowage.For(part);
        (int state, Vector3 min, Vector3 max, int tick) = (ObsalorEnvelope.None, default, default, 0);
        ObsalorEnvelope.Track(part, stowage, ref state, ref min, ref max, ref tick);

        box.vertices = new[] { new Vector3(-1, 0.5f, 0), new Vector3(0.5f, 2, 0.5f) };
        for (int i = 0; i < 99; i++) ObsalorEnvelope.Track(part, stowage, ref state, ref min, ref max, ref tick);
        Assert.Equal((Vector3.zero, Vector3.one), (min, max));
        // The hundredth call widens the box to the union of old and new: min(0,-1), min(0,0.5) and
        // 0 give -1,0,0, and max(1,0.5), max(1,2) and max(1,0.5) give 1,2,1.
        ObsalorEnvelope.Track(part, stowage, ref state, ref min, ref max, ref tick);
        Assert.Equal((new Vector3(-1, 0, 0), new Vector3(1, 2, 1)), (min, max));

        var deployable = part.FindModuleImplementing<ModuleDeployablePart>();
        foreach (var s in new[] { ModuleDeployablePart.DeployState.EXTENDING, ModuleDeployablePart.DeployState.RETRACTED })
        {
            deployable.deployState = s;
            // Once the part is extending the state turns Open, and retracting does not bring back
            // Stowed; the box keeps the last union.
            for (int i = 0; i < 100; i++) ObsalorEnvelope.Track(part, stowage, ref state, ref min, ref max, ref tick);
            Assert.Equal((ObsalorEnvelope.Open, new Vector3(-1, 0, 0), new Vector3(1, 2, 1)), (state, min, max));
        }
    }
}
