/*
 * Stand-in for the engine's transforms (UnityEngine): a parent, children in sibling order, local
 * position, rotation and scale, and the world position and point conversions built from them.
 * A RectTransform places itself from its anchors, offsets and pivot inside its parent's
 * rectangle; a root canvas's rectangle covers the screen.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Transform : Component
{
    private readonly List<Transform> children = new();
    private Vector3 position3;
    public Transform parent { get; private set; }
    internal IEnumerable<Transform> Children => children.ToArray();
    public virtual Vector3 localPosition { get => position3; set => position3 = value; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => TransformPoint(Vector3.zero);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }

    /// <summary>
    /// Only the world position is carried over when worldPositionStays is true; Unity also keeps
    /// the world rotation and scale.
    /// </summary>
    public void SetParent(Transform value, bool worldPositionStays)
    {
        Vector3 world = position;
        parent?.children.Remove(this);
        parent = value;
        value?.children.Add(this);
        if (worldPositionStays)
            position = world;
    }

    /// <summary>
    /// A root transform always gives 0 here, whereas Unity gives its index among the scene's root
    /// objects.
    /// </summary>
    public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

    public void SetSiblingIndex(int index)
    {
        // A root transform is left where it is, whereas Unity reorders it among the scene's root
        // objects.
        if (parent == null)
            return;
        parent.children.Remove(this);
        parent.children.Insert(System.Math.Clamp(index, 0, parent.children.Count), this);
    }

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    /// <summary>
    /// This transform, then each parent up to the root.
    /// </summary>
    internal IEnumerable<Transform> SelfAndParents()
    {
        for (Transform item = this; item != null; item = item.parent)
            yield return item;
    }

    /// <summary>
    /// Only direct children are matched, by exact name; Unity's Find also follows slash-separated
    /// paths.
    /// </summary>
    public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);

    public Vector3 TransformVector(Vector3 vector)
    {
        Vector3 local = localRotation * Vector3.Scale(localScale, vector);
        return parent == null ? local : parent.TransformVector(local);
    }

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parent == null ? local : parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 local = (parent == null ? point : parent.InverseTransformPoint(point)) - localPosition;
        local = Quaternion.Inverse(localRotation) * local;
        return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    public Vector2 anchoredPosition { get; set; }

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            Vector2 change = value - offsetMin;
            sizeDelta -= change;
            anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            Vector2 change = value - offsetMax;
            sizeDelta += change;
            anchoredPosition += Vector2.Scale(change, pivot);
        }
    }

    /// <summary>
    /// The rectangle in this transform's own space, around its pivot.
    /// </summary>
    public Rect rect
    {
        get
        {
            if (IsRootCanvas)
                return new Rect(0f, 0f, Screen.width / localScale.x, Screen.height / localScale.y);
            (Vector2 low, Vector2 high) = Anchors();
            Vector2 size = high - low + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    /// <summary>
    /// The pivot sits at anchoredPosition from the point between the anchors that the pivot picks.
    /// </summary>
    public override Vector3 localPosition
    {
        get
        {
            if (IsRootCanvas)
                return Vector3.zero;
            (Vector2 low, Vector2 high) = Anchors();
            Vector2 point = Vector2.Lerp(low, high, pivot) + anchoredPosition;
            return new Vector3(point.x, point.y, base.localPosition.z);
        }
        set
        {
            (Vector2 low, Vector2 high) = Anchors();
            anchoredPosition = (Vector2)value - Vector2.Lerp(low, high, pivot);
            base.localPosition = new Vector3(0f, 0f, value.z);
        }
    }

    private bool IsRootCanvas => parent is not RectTransform && GetComponent<Canvas>() != null;

    private (Vector2, Vector2) Anchors()
    {
        Rect outer = parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, Screen.width, Screen.height);
        return (outer.min + Vector2.Scale(outer.size, anchorMin), outer.min + Vector2.Scale(outer.size, anchorMax));
    }

    /// <summary>
    /// Bottom left, top left, top right, bottom right, in world space.
    /// </summary>
    public void GetWorldCorners(Vector3[] corners)
    {
        Rect area = rect;
        corners[0] = TransformPoint(new Vector3(area.xMin, area.yMin));
        corners[1] = TransformPoint(new Vector3(area.xMin, area.yMax));
        corners[2] = TransformPoint(new Vector3(area.xMax, area.yMax));
        corners[3] = TransformPoint(new Vector3(area.xMax, area.yMin));
    }
}
