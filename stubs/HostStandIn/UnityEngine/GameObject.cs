// Stand-in for UnityEngine.GameObject: not Unity itself. It holds the components; its activation drives
// their messages (see EngineLoop).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> components = new List<Component>();
    [NonSerialized] internal bool activeSelfFlag = true;

    public GameObject(string name) : this(name, Type.EmptyTypes) { }

    // typeof(RectTransform) among the types makes the transform a RectTransform.
    public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
    {
        foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            AddComponent(type);
    }

    // The bare object with only its transform, as Instantiate builds it.
    internal GameObject(string name, bool rectTransform)
    {
        this.name = name;
        Attach(rectTransform ? new RectTransform() : new Transform());
        EngineLoop.Register(this);
    }

    public Transform transform => (Transform)components[0];
    public int layer { get; set; }
    public bool activeSelf => activeSelfFlag;

    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parentNode)
                if (!t.owner.activeSelfFlag) return false;
            return !destroyed;
        }
    }

    public void SetActive(bool value)
    {
        if (activeSelfFlag != value && !destroyed)
            EngineLoop.ChangeHierarchy(this, () => activeSelfFlag = value);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // [RequireComponent] types come first; Awake and OnEnable run at once when the object is active.
    public Component AddComponent(Type componentType)
    {
        foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (Type needed in require.Types.Where(t => t != null && GetComponent(t) == null))
            {
                if (needed == typeof(RectTransform)) Transform.Promote(transform);
                else if (!typeof(Transform).IsAssignableFrom(needed)) AddComponent(needed);
            }
        var component = (Component)Activator.CreateInstance(componentType, true);
        Attach(component);
        if (component is Behaviour behaviour && activeInHierarchy) EngineLoop.Awaken(behaviour);
        return component;
    }

    internal void Attach(Component component)
    {
        component.owner = this;
        components.Add(component);
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
            if (c is T found && !c.destroyed) return found;
        return default;
    }

    public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) =>
        GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    // Depth first from this object. Activity is judged inside the searched hierarchy only, so that a prefab
    // kept under an inactive holder can be searched as a prefab asset can in Unity.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !node.owner.activeSelfFlag) return;
        found.AddRange(node.owner.GetComponents<T>());
        foreach (Transform child in node.children) Collect(child, includeInactive, found);
    }
}
