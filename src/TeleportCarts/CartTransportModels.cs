/*
 * Immutable value holders that carry a cart's attachment state through a teleport. A mount capture
 * records the puller's id and where it stood, the cart's local pose, a joint snapshot and hitch
 * details. These are later passed to the deferred transport. MountCartJointSettings copies every
 * ConfigurableJoint property on construction and writes them back with ApplyTo, so an equivalent
 * joint can be rebuilt later. CartAttachedPose keeps a local position and rotation.
 * CartPlacementResult reports whether placement worked, together with a position.
 */
using UnityEngine;

namespace TeleportCarts;

/// <summary>
/// Taken before a mounted teleport. Every member is get-only and set once in the constructor, so a
/// capture held across frames keeps the values it had at capture time.
/// </summary>
internal sealed class MountCartCapture
{
    public MountCartCapture(
        ZDOID pullerId,
        Vector3 pullerSourcePosition,
        Vector3 localPosition,
        Quaternion localRotation,
        MountCartJointSettings joint,
        Vector3 attachOffset,
        float detachDistance,
        bool hitchFlag)
    {
        PullerId = pullerId;
        PullerSourcePosition = pullerSourcePosition;
        LocalPosition = localPosition;
        LocalRotation = localRotation;
        Joint = joint;
        AttachOffset = attachOffset;
        DetachDistance = detachDistance;
        HitchFlag = hitchFlag;
    }

    public ZDOID PullerId { get; }
    /// <summary>
    /// The puller's world position at capture time, kept apart from the cart's local pose, which is
    /// relative rather than absolute.
    /// </summary>
    public Vector3 PullerSourcePosition { get; }
    public Vector3 LocalPosition { get; }
    public Quaternion LocalRotation { get; }
    public MountCartJointSettings Joint { get; }
    public Vector3 AttachOffset { get; }
    public float DetachDistance { get; }
    public bool HitchFlag { get; }
}

/// <summary>
/// Holds the joint's configuration by value: vectors, limits, springs and enums are all Unity value
/// types. The source ConfigurableJoint is not referenced after the constructor, so the snapshot
/// stays usable once that joint is gone.
/// </summary>
internal sealed class MountCartJointSettings
{
    private readonly Vector3 _anchor;
    private readonly Vector3 _connectedAnchor;
    private readonly Vector3 _axis;
    private readonly Vector3 _secondaryAxis;
    private readonly bool _configuredInWorldSpace;
    private readonly bool _swapBodies;
    private readonly bool _enableCollision;
    private readonly bool _enablePreprocessing;
    private readonly SoftJointLimit _linearLimit;
    private readonly SoftJointLimit _lowAngularXLimit;
    private readonly SoftJointLimit _highAngularXLimit;
    private readonly SoftJointLimit _angularYLimit;
    private readonly SoftJointLimit _angularZLimit;
    private readonly SoftJointLimitSpring _linearLimitSpring;
    private readonly float _breakForce;
    private readonly float _breakTorque;
    private readonly float _projectionDistance;
    private readonly float _projectionAngle;
    private readonly float _massScale;
    private readonly float _connectedMassScale;
    private readonly ConfigurableJointMotion _xMotion;
    private readonly ConfigurableJointMotion _yMotion;
    private readonly ConfigurableJointMotion _zMotion;
    private readonly ConfigurableJointMotion _angularXMotion;
    private readonly ConfigurableJointMotion _angularYMotion;
    private readonly ConfigurableJointMotion _angularZMotion;
    private readonly JointProjectionMode _projectionMode;

    public MountCartJointSettings(ConfigurableJoint j)
    {
        _anchor = j.anchor;
        _connectedAnchor = j.connectedAnchor;
        _axis = j.axis;
        _secondaryAxis = j.secondaryAxis;
        _configuredInWorldSpace = j.configuredInWorldSpace;
        _swapBodies = j.swapBodies;
        _enableCollision = j.enableCollision;
        _enablePreprocessing = j.enablePreprocessing;
        _linearLimit = j.linearLimit;
        _lowAngularXLimit = j.lowAngularXLimit;
        _highAngularXLimit = j.highAngularXLimit;
        _angularYLimit = j.angularYLimit;
        _angularZLimit = j.angularZLimit;
        _linearLimitSpring = j.linearLimitSpring;
        _breakForce = j.breakForce;
        _breakTorque = j.breakTorque;
        _projectionMode = j.projectionMode;
        _projectionDistance = j.projectionDistance;
        _projectionAngle = j.projectionAngle;
        _massScale = j.massScale;
        _connectedMassScale = j.connectedMassScale;
        _xMotion = j.xMotion;
        _yMotion = j.yMotion;
        _zMotion = j.zMotion;
        _angularXMotion = j.angularXMotion;
        _angularYMotion = j.angularYMotion;
        _angularZMotion = j.angularZMotion;
    }

    /// <summary>
    /// Writes every captured setting onto the target joint. Automatic connected-anchor setup is
    /// switched off first; otherwise Unity would recompute connectedAnchor from the bodies' current
    /// placement instead of keeping the stored one.
    /// </summary>
    public void ApplyTo(ConfigurableJoint j)
    {
        j.autoConfigureConnectedAnchor = false;
        j.configuredInWorldSpace = _configuredInWorldSpace;
        j.swapBodies = _swapBodies;
        j.anchor = _anchor;
        j.connectedAnchor = _connectedAnchor;
        j.axis = _axis;
        j.secondaryAxis = _secondaryAxis;
        j.enableCollision = _enableCollision;
        j.enablePreprocessing = _enablePreprocessing;
        j.linearLimit = _linearLimit;
        j.lowAngularXLimit = _lowAngularXLimit;
        j.highAngularXLimit = _highAngularXLimit;
        j.angularYLimit = _angularYLimit;
        j.angularZLimit = _angularZLimit;
        j.linearLimitSpring = _linearLimitSpring;
        j.breakForce = _breakForce;
        j.breakTorque = _breakTorque;
        j.projectionMode = _projectionMode;
        j.projectionDistance = _projectionDistance;
        j.projectionAngle = _projectionAngle;
        j.massScale = _massScale;
        j.connectedMassScale = _connectedMassScale;
        // Linear and angular motion modes are restored last, after the limits they depend on are
        // in place.
        j.xMotion = _xMotion;
        j.yMotion = _yMotion;
        j.zMotion = _zMotion;
        j.angularXMotion = _angularXMotion;
        j.angularYMotion = _angularYMotion;
        j.angularZMotion = _angularZMotion;
    }
}

/// <summary>
/// Pose of a cart relative to its holder. hitchFlag defaults to true when a caller omits it, as the
/// explicit-cart capture path may.
/// </summary>
internal readonly struct CartAttachedPose
{
    public CartAttachedPose(Vector3 localPosition, Quaternion localRotation, bool hitchFlag = true)
    {
        HitchFlag = hitchFlag;
        LocalPosition = localPosition;
        LocalRotation = localRotation;
    }

    public Vector3 LocalPosition { get; }
    public Quaternion LocalRotation { get; }
    public bool HitchFlag { get; }
}

/// <summary>
/// The constructor is private, so results come only from Placed or Failed. Both carry a position,
/// so a failed placement still reports one; the teleport postfix logs it either way.
/// </summary>
internal readonly struct CartPlacementResult
{
    private CartPlacementResult(bool success, Vector3 position)
    {
        Success = success;
        Position = position;
    }

    public bool Success { get; }
    public Vector3 Position { get; }

    public static CartPlacementResult Placed(Vector3 position) => new(true, position);

    public static CartPlacementResult Failed(Vector3 position) => new(false, position);
}
