// Stand-in for UnityEngine.Transform and RectTransform: not Unity itself. World values follow the parent chain.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    private Vector3 m_LocalPosition;
    private Quaternion m_LocalRotation = Quaternion.identity;
    private Vector3 m_LocalScale = Vector3.one;
    [NonSerialized] internal Transform parentNode;
    [NonSerialized] internal List<Transform> children = new List<Transform>();

    public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
    public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value.normalized; } }
    public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

    public Vector3 position
    {
        get { return parentNode != null ? parentNode.TransformPoint(m_LocalPosition) : m_LocalPosition; }
        set { m_LocalPosition = parentNode != null ? parentNode.InverseTransformPoint(value) : value; }
    }

    public Quaternion rotation
    {
        get { return parentNode != null ? parentNode.rotation * m_LocalRotation : m_LocalRotation; }
        set { localRotation = parentNode != null ? Quaternion.Inverse(parentNode.rotation) * value : value; }
    }

    public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
    // Scales multiplied down the chain (skew from rotated parents is ignored).
    public Vector3 lossyScale => parentNode != null ? Vector3.Scale(parentNode.lossyScale, m_LocalScale) : m_LocalScale;
    public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
    public Vector3 right => rotation * Vector3.right;

    public Transform parent { get { return parentNode; } set { SetParent(value, true); } }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == parentNode) return;
        for (Transform t = p; t != null; t = t.parentNode)
            if (t == this) throw new InvalidOperationException($"{name} cannot be parented under itself");
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        EngineLoop.ChangeHierarchy(owner, () =>
        {
            parentNode?.children.Remove(this);
            parentNode = p;
            p?.children.Add(this);
        });
        if (!worldPositionStays) return;
        position = worldPosition;
        rotation = worldRotation;
        localScale = Divide(worldScale, p != null ? p.lossyScale : Vector3.one);
    }

    // A child's name, or a path of names such as "ModelBase/mdlBody".
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            current = current.children.Find(child => child.name == part);
            if (current == null) return null;
        }
        return current;
    }

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
        return parentNode != null ? parentNode.TransformPoint(local) : local;
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 local = parentNode != null ? parentNode.InverseTransformPoint(p) : p;
        return Divide(Quaternion.Inverse(m_LocalRotation) * (local - m_LocalPosition), m_LocalScale);
    }

    private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x,
        b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

    // UI components need a RectTransform: Unity swaps the plain Transform for one in place.
    internal static void Promote(Transform plain)
    {
        if (plain is RectTransform) return;
        var rect = new RectTransform { owner = plain.owner, parentNode = plain.parentNode, children = plain.children };
        rect.m_LocalPosition = plain.m_LocalPosition;
        rect.m_LocalRotation = plain.m_LocalRotation;
        rect.m_LocalScale = plain.m_LocalScale;
        if (plain.parentNode != null) plain.parentNode.children[plain.parentNode.children.IndexOf(plain)] = rect;
        foreach (Transform child in rect.children) child.parentNode = rect;
        plain.owner.components[0] = rect;
        plain.destroyed = true;
    }
}

// Layout values are kept as set; nothing lays out. rect follows from the anchors and the parent's rect.
public class RectTransform : Transform
{
    // What a root canvas covers: a 1080p screen.
    private static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    public Vector2 anchoredPosition { get; set; }

    public Vector2 offsetMin
    {
        get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
        set
        {
            Vector2 offset = value - offsetMin;
            sizeDelta -= offset;
            anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
        set
        {
            Vector2 offset = value - offsetMax;
            sizeDelta += offset;
            anchoredPosition += Vector2.Scale(offset, pivot);
        }
    }

    public Rect rect
    {
        get
        {
            // Without a RectTransform parent, the size used is always 1920 by 1080. A Unity root
            // canvas takes the real screen's size.
            Vector2 parentSize = parentNode is RectTransform p ? p.rect.size : ScreenSize;
            Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
            return new Rect(-Vector2.Scale(pivot, size), size);
        }
    }
}
