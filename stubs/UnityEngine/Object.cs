// Stands in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, Transform): only what the plugin, the game stand-in and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int lastId;
    private readonly int id = ++lastId;
    internal bool destroyed;

    public virtual string name { get; set; } = "";

    public int GetInstanceID() => id;

    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object? a, Object? b)
    {
        var aDead = a is null || a.destroyed;
        var bDead = b is null || b.destroyed;
        return aDead || bDead ? aDead && bDead : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public override bool Equals(object? other) => other is Object o && this == o;

    public override int GetHashCode() => id;

    // Destroys a game object with its components and children; only objects are destroyed here.
    public static void Destroy(Object obj)
    {
        // Destruction takes effect at once here. Unity delays it until after the current update
        // loop.
        if (obj is GameObject go)
        {
            foreach (Transform child in go.transform)
            {
                Destroy(child.gameObject);
            }
            go.destroyed = true;
            foreach (var c in go.components)
            {
                c.destroyed = true;
            }
        }
    }

    // Copies the original's components (shallow) onto a new active object at the position.
    public static GameObject Instantiate(GameObject original, Vector3 position)
    {
        // The copy is always active and gets none of the original's children. Unity copies the
        // whole hierarchy and keeps the copy of an inactive original inactive.
        var copy = new GameObject(original.name + "(Clone)");
        copy.transform.position = position;
        copy.transform.localScale = original.transform.localScale;
        foreach (var component in original.components)
        {
            if (component is not Transform)
            {
                copy.Attach(component.CloneComponent());
            }
        }
        return copy;
    }
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool activeSelf = true;

    public GameObject(string name = "GameObject")
    {
        this.name = name;
        transform = new Transform();
        transform.gameObject = this;
        components.Add(transform);
    }

    public Transform transform { get; }

    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true)!);

    // Awake runs as soon as the component is added.
    internal Component Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        // Awake runs even on an inactive object, while Unity waits until the object is first
        // active.
        if (component is MonoBehaviour behaviour)
        {
            MonoBehaviour.live.Add(behaviour);
            behaviour.Call("Awake");
        }
        return component;
    }

    public T? GetComponent<T>() where T : class
    {
        foreach (var component in components)
        {
            if (component is T found)
            {
                return found;
            }
        }
        return null;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
    {
        if (!includeInactive && !go.activeInHierarchy)
        {
            return;
        }
        foreach (var component in go.components)
        {
            if (component is T match)
            {
                found.Add(match);
            }
        }
        foreach (Transform child in go.transform)
        {
            Collect(child.gameObject, includeInactive, found);
        }
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;

    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    // A new component of the same type carrying the fields its own classes declare.
    internal Component CloneComponent()
    {
        var copy = (Component)Activator.CreateInstance(GetType(), true)!;
        for (var type = GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType!)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                field.SetValue(copy, field.GetValue(this));
            }
        }
        return copy;
    }
}

public class MonoBehaviour : Component
{
    internal static readonly List<MonoBehaviour> live = new();
    internal bool started;

    // Finds the engine message by name, public or not, and calls it if the class has it.
    internal void Call(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, Type.EmptyTypes, null)?.Invoke(this, null);
}

public class Transform : Component, IEnumerable
{
    private readonly List<Transform> children = new();

    /// <summary>
    /// Position is stored apart from the parent, so moving a parent leaves its children in place,
    /// unlike Unity's world-space position.
    /// </summary>
    public Vector3 position { get; set; }

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform? parent { get; private set; }

    public void SetParent(Transform? newParent)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }

    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}
