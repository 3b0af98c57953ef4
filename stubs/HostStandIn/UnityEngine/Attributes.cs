// Stand-in for UnityEngine's script attributes: not Unity itself.
using System;

namespace UnityEngine;

// Private fields marked so are copied by Instantiate, as public ones are.
[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

// Lower orders run first in each phase of the frame.
[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}

// AddComponent adds the named components first when they are missing.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0;

    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }

    internal Type[] Types => new[] { m_Type0 };
}
