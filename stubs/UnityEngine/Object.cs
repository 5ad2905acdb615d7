/*
 * Stand-in for the engine's object model (UnityEngine): objects with instance ids that compare
 * equal to null once destroyed, game objects with components and activity, behaviours whose
 * messages (Awake, OnEnable, OnDisable, OnDestroy, Update, LateUpdate) are sent as the engine
 * sends them, transforms with parents and sibling order, and the frame that runs them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine;

public class Object
{
    private static int nextId;
    private readonly int id = ++nextId;
    private string objectName = "";
    internal bool destroyed;

    public virtual string name { get => objectName; set => objectName = value; }
    public int GetInstanceID() => id;

    private static bool Alive(Object item) => item is not null && !item.destroyed;
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object item) => Alive(item);
    public override bool Equals(object other) => other is Object item && this == item;
    public override int GetHashCode() => id;

    /// <summary>
    /// Takes effect at once: a game object goes with its children and components, each behaviour
    /// first disabled, then sent OnDestroy.
    /// </summary>
    public static void Destroy(Object item)
    {
        // Unity delays the real destruction until after the current update loop. Here the object
        // reads as null as soon as this call returns. Destroying a Transform only marks it dead
        // and leaves its game object alive, whereas Unity refuses to destroy a Transform and logs
        // an error.
        if (!Alive(item))
            return;
        if (item is GameObject gameObject)
            gameObject.DestroyTree();
        else if (item is Component component && component is not Transform)
            component.gameObject.RemoveComponent(component);
        else
            item.destroyed = true;
    }

    public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        => Find(typeof(T), includeInactive).Cast<T>().ToArray();

    public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();

    /// <summary>
    /// Only components are searched here, so FindObjectsOfType&lt;GameObject&gt;() gives an empty
    /// array. Unity returns the game objects themselves.
    /// </summary>
    private static IEnumerable<Object> Find(Type type, bool includeInactive) => GameObject.All
        .Where(item => includeInactive || item.activeInHierarchy)
        .SelectMany(item => item.Components)
        .Where(type.IsInstanceOfType);
}

public sealed class GameObject : Object
{
    private static readonly List<GameObject> all = new();
    private readonly List<Component> components = new();
    private bool active = true;

    public GameObject(string name, params Type[] types)
    {
        this.name = name;
        all.Add(this);
        transform = Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        foreach (Type type in types.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            AddComponent(type);
    }

    internal static IEnumerable<GameObject> All => all.ToArray();
    internal IEnumerable<Component> Components => components.ToArray();
    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = Attach((Component)Activator.CreateInstance(type, true));
        if (component is Behaviour behaviour)
            behaviour.Refresh();
        return component;
    }

    private T Attach<T>(T component) where T : Component
    {
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => result.AddRange(Tree()
        .Where(item => includeInactive || item.activeInHierarchy).SelectMany(item => item.components.OfType<T>()));

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public void SetActive(bool value)
    {
        if (active == value)
            return;
        active = value;
        foreach (Behaviour behaviour in Tree().SelectMany(item => item.components.OfType<Behaviour>()))
            behaviour.Refresh();
    }

    /// <summary>
    /// This object and every descendant, parents before children, in sibling order.
    /// </summary>
    internal IEnumerable<GameObject> Tree() =>
        new[] { this }.Concat(transform.Children.SelectMany(child => child.gameObject.Tree()));

    internal void RemoveComponent(Component component)
    {
        if (component is Behaviour behaviour)
            behaviour.Retire();
        components.Remove(component);
        component.destroyed = true;
    }

    internal void DestroyTree()
    {
        foreach (Transform child in transform.Children)
            child.gameObject.DestroyTree();
        foreach (Component component in components.ToArray())
            if (component is not Transform)
                RemoveComponent(component);
        transform.SetParent(null, false);
        transform.destroyed = destroyed = true;
        all.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

    /// <summary>
    /// Unity's GetComponentInParent skips inactive game objects by default. This one checks every
    /// ancestor, active or not.
    /// </summary>
    public T GetComponentInParent<T>() =>
        transform.SelfAndParents().Select(item => item.GetComponent<T>()).FirstOrDefault(found => found != null);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        gameObject.GetComponentsInChildren(includeInactive, found);
        return found.ToArray();
    }
}

/// <summary>
/// Tracks whether it is active and enabled, and sends the change on as the engine's messages.
/// </summary>
public class Behaviour : Component
{
    private bool enabledSelf = true, awake, live;
    public bool enabled
    {
        get => enabledSelf;
        set
        {
            enabledSelf = value;
            Refresh();
        }
    }
    public bool isActiveAndEnabled => enabledSelf && gameObject != null && !destroyed && gameObject.activeInHierarchy;

    internal void Refresh()
    {
        if (destroyed)
            return;
        if (!awake && gameObject.activeInHierarchy)
        {
            awake = true;
            Send("Awake");
        }
        if (live != isActiveAndEnabled)
        {
            live = !live;
            Send(live ? "OnEnable" : "OnDisable");
        }
    }

    internal void Retire()
    {
        if (live)
        {
            live = false;
            Send("OnDisable");
        }
        if (awake)
            Send("OnDestroy");
    }

    internal virtual void Send(string message) { }
}

public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    internal override void Send(string message)
    {
        if (!messages.TryGetValue((GetType(), message), out MethodInfo method))
        {
            for (Type type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(GetType(), message)] = method;
        }
        try
        {
            method?.Invoke(this, null);
        }
        catch (TargetInvocationException error)
        {
            // The exception goes on to the caller and stops the frame's loop. Unity instead logs
            // an exception from a message and carries on with the next behaviour.
            ExceptionDispatchInfo.Capture(error.InnerException).Throw();
        }
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}

/// <summary>
/// The host's part of a frame: time and frame count advance, then Update and LateUpdate run on
/// active, enabled behaviours in DefaultExecutionOrder order.
/// </summary>
public static class PlayerLoop
{
    public static void RunFrame(float deltaTime = 1f / 60f)
    {
        Time.frameCount++;
        Time.unscaledTime += deltaTime;
        // Start is never sent. Unity calls it once on each behaviour before that behaviour's first
        // Update.
        Send("Update");
        Send("LateUpdate");
        Input.EndFrame();
    }

    private static void Send(string message)
    {
        MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>()
            .OrderBy(item => item.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray();
        foreach (MonoBehaviour behaviour in behaviours)
            if (behaviour.isActiveAndEnabled)
                behaviour.Send(message);
    }
}
