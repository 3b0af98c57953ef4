// Stand-in for UnityEngine.Object, ScriptableObject, Component, Behaviour and MonoBehaviour: not Unity itself.
using System;
using System.Collections;
using System.Linq;

namespace UnityEngine;

// A destroyed object still exists in C#, but tests false and equals null, as in Unity.
public class Object
{
    private static int lastInstanceId;

    [NonSerialized] private int instanceId = ++lastInstanceId;
    [NonSerialized] private string objectName = "";
    [NonSerialized] internal bool destroyed;

    // A component shares its GameObject's name, as in Unity.
    public string name
    {
        get { return this is Component c && c.owner != null ? c.owner.name : objectName; }
        set { if (this is Component c && c.owner != null) c.owner.name = value; else objectName = value ?? ""; }
    }

    public override int GetHashCode() => instanceId;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
    public override string ToString() => IsAlive(this) ? $"{name} ({GetType().FullName})" : "null";

    internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

    public static implicit operator bool(Object exists) => IsAlive(exists);

    // Unity's rule: two null-like objects are equal; otherwise identity.
    public static bool operator ==(Object x, Object y)
    {
        if (ReferenceEquals(x, null)) return !IsAlive(y);
        if (ReferenceEquals(y, null)) return !IsAlive(x);
        return ReferenceEquals(x, y);
    }

    public static bool operator !=(Object x, Object y) => !(x == y);

    // At the end of the current frame (or t seconds on).
    public static void Destroy(Object obj) => EngineLoop.ScheduleDestroy(obj, 0f);
    public static void Destroy(Object obj, float t) => EngineLoop.ScheduleDestroy(obj, t);
    public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
    public static void DontDestroyOnLoad(Object target) { }

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Cloner.Clone(original, null, position, rotation);

    // Only components on GameObjects active in the scene: prefabs are not found.
    public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.FindLoaded<T>().ToArray();

    // A copy of an object outside the scene (an asset): the same field values under a new identity.
    internal virtual Object CloneAsset()
    {
        var copy = (Object)MemberwiseClone();
        copy.instanceId = ++lastInstanceId;
        copy.objectName = objectName + "(Clone)";
        return copy;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    // Unity sends Awake and OnEnable to a new ScriptableObject.
    public static ScriptableObject CreateInstance(Type type)
    {
        var instance = (ScriptableObject)Activator.CreateInstance(type, true);
        EngineLoop.Send(instance, Messages.For(type).Awake);
        EngineLoop.Send(instance, Messages.For(type).OnEnable);
        return instance;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject owner;

    public GameObject gameObject => owner;
    public Transform transform => owner?.transform;

    public T GetComponent<T>() => owner.GetComponent<T>();
    public T[] GetComponents<T>() => owner.GetComponents<T>();
    public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
}

// A component that can be switched on and off; it (and what derives from it) gets the engine's messages.
public class Behaviour : Component
{
    [SerializeField] private bool m_Enabled = true;
    [NonSerialized] internal bool awoken, started;
    [NonSerialized] internal int sequence;

    public bool enabled
    {
        get { return m_Enabled; }
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (awoken && !destroyed && owner.activeInHierarchy)
                EngineLoop.Send(this, value ? Messages.For(GetType()).OnEnable : Messages.For(GetType()).OnDisable);
        }
    }

    public bool isActiveAndEnabled => m_Enabled && awoken && !destroyed && owner.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => CoroutineRunner.Start(this, routine);
}
