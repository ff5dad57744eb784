/*
 * Stand-in for the engine's Transform: local position, rotation and scale under an optional
 * parent; world position and rotation are composed from the parent chain.
 */
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    internal readonly List<Transform> m_children = new List<Transform>();
    private Transform _parent;

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent
    {
        get => _parent;
        set => SetParent(value, true);
    }

    public void SetParent(Transform p) => SetParent(p, true);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        _parent?.m_children.Remove(this);
        _parent = p;
        _parent?.m_children.Add(this);
        // With worldPositionStays true this stub restores only world position and rotation and
        // leaves localScale as it was, whereas Unity's SetParent also adjusts the local scale so
        // the world scale stays the same.
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
        }
    }

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 forward
    {
        get => rotation * Vector3.forward;
        set => rotation = Quaternion.LookRotation(value);
    }

    public Vector3 right => rotation * Vector3.right;

    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, position);
        return _parent == null ? inParent : _parent.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 inParent = _parent == null ? position : _parent.InverseTransformPoint(position);
        Vector3 scaled = Quaternion.Inverse(localRotation) * (inParent - localPosition);
        return new Vector3(Div(scaled.x, localScale.x), Div(scaled.y, localScale.y), Div(scaled.z, localScale.z));
    }

    private static float Div(float value, float scale) => scale == 0f ? 0f : value / scale;
}
