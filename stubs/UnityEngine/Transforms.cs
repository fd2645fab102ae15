// Stand-in for Unity's UnityEngine.Transform and RectTransform: the hierarchy and plain layout data
// the plug-in relies on; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>Holds the parent and the ordered children. No world positions are kept.</summary>
public class Transform : Component
{
    [NotCloned] private Transform _parent;
    [NotCloned] private readonly List<Transform> _children = new List<Transform>();

    internal Transform()
    {
    }

    public Transform parent => _parent;

    public int childCount => _children.Count;

    public Transform GetChild(int index)
    {
        return _children[index];
    }

    public void SetParent(Transform parent)
    {
        SetParent(parent, true);
    }

    /// <summary>
    /// Moves this transform to the end of parent's children (null makes it a root). Local values
    /// are kept either way, since the stand-in has no world positions to preserve.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        for (Transform t = parent; t is not null; t = t._parent)
        {
            if (ReferenceEquals(t, this))
            {
                throw new InvalidOperationException("A transform cannot become a child of itself or of its descendants.");
            }
        }
        _parent?._children.Remove(this);
        _parent = parent;
        _parent?._children.Add(this);
    }

    public void SetAsLastSibling()
    {
        if (_parent is not null)
        {
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }
    }

    /// <summary>Follows a "a/b" path through direct children by name; null when a step is missing.</summary>
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            Transform next = null;
            foreach (Transform child in current._children)
            {
                if (child.gameObject.name == part)
                {
                    next = child;
                    break;
                }
            }
            if (next is null)
            {
                return null;
            }
            current = next;
        }
        return current;
    }
}

/// <summary>
/// Plain layout data. offsetMin and offsetMax are derived from anchoredPosition, sizeDelta and
/// pivot, and setting one moves that edge while the opposite edge stays put.
/// </summary>
public sealed class RectTransform : Transform
{
    private float _z;

    internal RectTransform()
    {
    }

    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    public Vector2 anchoredPosition { get; set; }

    /// <summary>x and y are anchoredPosition; z is kept alongside.</summary>
    public Vector3 anchoredPosition3D
    {
        get
        {
            return new Vector3(anchoredPosition.x, anchoredPosition.y, _z);
        }
        set
        {
            anchoredPosition = new Vector2(value.x, value.y);
            _z = value.z;
        }
    }

    /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
    public Vector2 offsetMin
    {
        get
        {
            return anchoredPosition - Scale(sizeDelta, pivot);
        }
        set
        {
            Vector2 shift = value - offsetMin;
            sizeDelta -= shift;
            anchoredPosition += Scale(shift, Vector2.one - pivot);
        }
    }

    /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
    public Vector2 offsetMax
    {
        get
        {
            return anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
        }
        set
        {
            Vector2 shift = value - offsetMax;
            sizeDelta += shift;
            anchoredPosition += Scale(shift, pivot);
        }
    }

    /// <summary>
    /// Width of the rect: sizeDelta.x plus the anchors' share of the parent's width when they are
    /// apart.
    /// </summary>
    internal float Width
    {
        get
        {
            float width = sizeDelta.x;
            if (anchorMax.x != anchorMin.x && parent is RectTransform p)
            {
                width += (anchorMax.x - anchorMin.x) * p.Width;
            }
            return width;
        }
    }

    private static Vector2 Scale(Vector2 a, Vector2 b)
    {
        return new Vector2(a.x * b.x, a.y * b.y);
    }
}
