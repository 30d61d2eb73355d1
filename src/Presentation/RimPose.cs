/*
 * Bends the player's arms so both hands grip the owning Nest's rim. Each LateUpdate uses two-bone
 * IK (inverse kinematics) to solve the shoulder, elbow and hand, after saving the bones' local
 * rotations. The next Update restores them, and so do Release, disabling and destroying, so the
 * pose never stays behind once posing stops. Arm bones are looked up by hierarchy path only once.
 */
using UnityEngine;

namespace CrowsNest;

/// <summary>
/// The high order runs this LateUpdate after lower-ordered scripts, so the pose goes on top of
/// their bone changes.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class RimPose : MonoBehaviour
{
    internal Nest Owner;
    private Player player;
    private Arm left, right;
    /// <summary>
    /// attempted keeps the bone lookup to one try, and reachReported limits the reach warning to
    /// one log per component.
    /// </summary>
    private bool attempted, reachReported;

    private void Awake()
    { player = GetComponent<Player>(); }
    private Arm FindArm(string side)
    {
        // A missing arm, forearm or hand bone returns null, and Apply then skips that arm. Missing
        // finger bones are allowed and only turn off the grip offset.
        var upper = transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/" + side + "Shoulder/" + side + "Arm");
        if (!upper) return null;
        var lower = upper.Find(side + "ForeArm"); if (!lower) return null;
        var hand = lower.Find(side + "Hand"); if (!hand) return null;
        return new Arm {
            Upper = upper, Lower = lower, Hand = hand,
            Middle = hand.Find(side + "HandMiddle1"),
            Index = hand.Find(side + "HandIndex1"),
            Pinky = hand.Find(side + "HandPinky1") };
    }

    private void Update()
    { Restore(); }

    private void Restore()
    {
        if (left != null) left.Restore();
        if (right != null) right.Restore();
    }

    internal void Release()
    { Restore(); Owner = null; }

    private void LateUpdate()
    {
        if (!Owner || !Owner.CanPose(player)) { Restore(); return; }
        if (!attempted)
        {
            attempted = true;
            left = FindArm("Left"); right = FindArm("Right");
            if (left == null || right == null) Plugin.Log.LogWarning("Crow's nest arm pose unavailable for this player rig.");
        }
        Apply(left, true);
        Apply(right, false);
    }

    private void Apply(Arm a, bool isLeft)
    {
        if (a == null || !a.Upper || !a.Lower || !a.Hand) return;
        // Local rotations are saved before any change so Restore can undo exactly this frame's
        // pose.
        a.UpperRotation = a.Upper.localRotation; a.LowerRotation = a.Lower.localRotation; a.HandRotation = a.Hand.localRotation; a.Saved = true;
        var handRotation = a.Hand.rotation;
        var grip = Vector3.zero;
        if (a.Middle && a.Index && a.Pinky)
        {
            var fingers = a.Middle.position - a.Hand.position;
            // The sign flip mirrors the right hand, so side points the same way relative to the
            // palm on both hands.
            var side = Vector3.Cross(fingers, a.Index.position - a.Pinky.position) * (isLeft ? 1f : -1f);
            if (fingers.sqrMagnitude > 1e-5f && side.sqrMagnitude > 1e-8f)
            {
                // This maps the hand's finger/side frame onto the rim frame, facing forward,
                // tilted slightly down and with RimUp as up. grip is the contact point: halfway
                // along the fingers, 0.025 back along side. Subtracting it makes that point, not
                // the wrist, land on the rim.
                var projected = Quaternion.LookRotation(Owner.RimForward - Owner.RimUp * 0.15f, Owner.RimUp) *
                    Quaternion.Inverse(Quaternion.LookRotation(fingers, side));
                grip = projected * (fingers * 0.5f - side.normalized * 0.025f);
                handRotation = projected * a.Hand.rotation;
            }
        }
        var shoulder = a.Upper.position;
        var target = Owner.RimTarget(isLeft) - grip;
        var offset = target - shoulder;
        var upperLength = Vector3.Distance(shoulder, a.Lower.position);
        var lowerLength = Vector3.Distance(a.Lower.position, a.Hand.position);
        // Zero-length bones or a target at the shoulder would divide by zero in the elbow solve.
        if (upperLength < 0.001f || lowerLength < 0.001f || offset.sqrMagnitude < .0001f) return;
        if (!reachReported && offset.magnitude > upperLength + lowerLength + 0.025f)
        {
            reachReported = true;
            Plugin.Log.LogWarning("Rim contact beyond arm reach by " +
                (offset.magnitude - upperLength - lowerLength).ToString("F3") + "m; report the player pose screenshot.");
        }
        // Clamping keeps a valid triangle. With upper 0.3 and lower 0.25, an offset of 0.7 becomes
        // 0.549.
        var length = Mathf.Clamp(offset.magnitude,
            Mathf.Abs(upperLength - lowerLength) + .001f,
            upperLength + lowerLength - .001f);
        offset.Normalize();
        target = shoulder + offset * length;
        // If the elbow hint lies on the reach line, its projection is near zero, so the elbow
        // bends toward -RimUp instead.
        var bend = Vector3.ProjectOnPlane(Owner.ElbowHint(isLeft) - shoulder, offset).normalized;
        if (bend.sqrMagnitude < .1f) bend = Vector3.ProjectOnPlane(-Owner.RimUp, offset).normalized;
        // Circle-circle intersection.
        var along = (upperLength * upperLength - lowerLength * lowerLength + length * length) / (2f * length);
        var height = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
        var elbow = shoulder + offset * along + bend * height;
        // Upper goes first because rotating it moves Lower, so Lower's rotation must be measured
        // afterwards. The hand's world rotation is set last.
        a.Upper.rotation = Quaternion.FromToRotation(a.Lower.position - shoulder, elbow - shoulder) * a.Upper.rotation;
        a.Lower.rotation = Quaternion.FromToRotation(a.Hand.position - a.Lower.position, target - a.Lower.position) * a.Lower.rotation;
        a.Hand.rotation = handRotation;
    }

    private void OnDisable()
    { Restore(); }
    private void OnDestroy()
    { Restore(); }

    private sealed class Arm
    {
        internal Transform Upper, Lower, Hand, Middle, Index, Pinky;
        internal Quaternion UpperRotation, LowerRotation, HandRotation;
        internal bool Saved;
        internal void Restore()
        {
            // Restore does nothing unless Apply saved rotations, so repeated calls cannot write
            // back stale values.
            if (!Saved) return;
            if (Upper) Upper.localRotation = UpperRotation;
            if (Lower) Lower.localRotation = LowerRotation;
            if (Hand) Hand.localRotation = HandRotation;
            Saved = false;
        }
    }
}
