/*
 * Stand-in for the engine's screen, time, input, camera, sprite, collider and canvas types
 * (UnityEngine). Nothing is drawn: each answers from the state the host sets and from the
 * transforms it hangs on.
 */
using System.Linq;

namespace UnityEngine;

public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
    /// <summary>
    /// The safe area is always the whole screen here. Unity reports the part of the device's screen
    /// that is clear of notches and rounded corners.
    /// </summary>
    public static Rect safeArea => new(0f, 0f, width, height);
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Application
{
    public static string version { get; set; } = "0.8.071";
}

/// <summary>
/// The host sets the mouse; a press counts as "down" in the first frame that sees it held.
/// </summary>
public static class Input
{
    private static bool held, heldBefore;
    public static Vector3 mousePosition { get; set; }
    public static void SetMouseButton(bool isHeld) => held = isHeld;
    /// <summary>
    /// Only button 0 is tracked, so buttons 1 and 2 are never down or up here. Unity reports them
    /// too.
    /// </summary>
    public static bool GetMouseButtonDown(int button) => button == 0 && held && !heldBefore;
    public static bool GetMouseButtonUp(int button) => button == 0 && !held && heldBefore;
    internal static void EndFrame() => heldBefore = held;
}

/// <summary>
/// An orthographic camera looking along +z.
/// </summary>
public sealed class Camera : Behaviour
{
    private Rect? pixels;
    public float orthographicSize { get; set; } = 5f;
    public int cullingMask { get; set; } = -1;
    public Rect pixelRect { get => pixels ?? new Rect(0f, 0f, Screen.width, Screen.height); set => pixels = value; }

    /// <summary>
    /// Half the view's width and height in world units.
    /// </summary>
    private (float, float) HalfSize => (orthographicSize * pixelRect.width / pixelRect.height, orthographicSize);

    public Vector3 WorldToScreenPoint(Vector3 world)
    {
        // The camera's rotation and scale are ignored; only its position offsets the point. Unity
        // maps through the camera's full view matrix.
        Vector3 local = world - transform.position;
        Rect view = pixelRect;
        (float halfWidth, float halfHeight) = HalfSize;
        return new Vector3(view.x + (local.x / halfWidth + 1f) * view.width / 2f,
            view.y + (local.y / halfHeight + 1f) * view.height / 2f, local.z);
    }

    internal Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        Rect view = pixelRect;
        (float halfWidth, float halfHeight) = HalfSize;
        return transform.position + new Vector3((2f * (screen.x - view.x) / view.width - 1f) * halfWidth,
            (2f * (screen.y - view.y) / view.height - 1f) * halfHeight, screen.z);
    }
}

public enum TextureFormat { RGBA32 }
public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum SpriteMeshType { FullRect, Tight }
public enum SpriteDrawMode { Simple, Sliced, Tiled }

public sealed class Texture2D : Object
{
    private Color32[] pixels;
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { pixels = new Color32[width * height]; }
    public FilterMode filterMode { get; set; }
    public TextureWrapMode wrapMode { get; set; }
    public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
    public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    /// <summary>
    /// In pixels from the rectangle's bottom left, as the engine reports it.
    /// </summary>
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public Vector4 border { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
        SpriteMeshType meshType, Vector4 border) => new()
    {
        texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border
    };

    public Bounds bounds
    {
        get
        {
            Vector2 size = rect.size / pixelsPerUnit;
            return new Bounds((rect.size / 2f - pivot) / pixelsPerUnit, size);
        }
    }

    /// <summary>
    /// The full rectangle's corners, in units around the pivot.
    /// </summary>
    public Vector2[] vertices
    {
        get
        {
            Bounds box = bounds;
            return new Vector2[] { box.min, new(box.min.x, box.max.y), box.max, new(box.max.x, box.min.y) };
        }
    }
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public virtual Bounds bounds => new(transform.position, Vector3.zero);

    internal static Bounds WorldBounds(Transform transform, Bounds local)
    {
        Vector3 min = local.min, max = local.max;
        var box = new Bounds(transform.TransformPoint(min), Vector3.zero);
        foreach (Vector3 corner in new[] { new Vector3(min.x, max.y, min.z), new Vector3(max.x, min.y, min.z), max })
            box.Encapsulate(transform.TransformPoint(corner));
        return box;
    }
}

public sealed class SpriteRenderer : Renderer
{
    public Sprite sprite { get; set; }
    public Color color { get; set; } = Color.white;
    public bool flipX { get; set; }
    public bool flipY { get; set; }
    public SpriteDrawMode drawMode { get; set; }
    public override Bounds bounds => sprite == null ? base.bounds : WorldBounds(transform, sprite.bounds);
}

public class Collider2D : Behaviour
{
}

public sealed class BoxCollider2D : Collider2D
{
    public Vector2 offset { get; set; }
    public Vector2 size { get; set; } = Vector2.one;
    public Bounds bounds => Renderer.WorldBounds(transform, new Bounds(offset, size));
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
    public Canvas rootCanvas => transform.SelfAndParents().Select(item => item.GetComponent<Canvas>()).Last(canvas => canvas != null);
    /// <summary>
    /// The camera that screen points go through: none for an overlay canvas.
    /// </summary>
    internal Camera EventCamera => rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
}

public static class RectTransformUtility
{
    public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world) =>
        camera == null ? world : camera.WorldToScreenPoint(world);

    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera camera,
        out Vector2 local)
    {
        // The point is set at the rectangle's depth instead of where the screen ray meets the
        // rectangle's plane, so a tilted rectangle gives a different point than in Unity. The
        // method also always returns true, where Unity returns false when the ray misses that
        // plane.
        Vector3 world = camera == null ? screen : camera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, rect.position.z - camera.transform.position.z));
        local = rect.InverseTransformPoint(world);
        return true;
    }
}
