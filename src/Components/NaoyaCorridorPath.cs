using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// A straight corridor running from a start point along a flattened aim direction
    /// for a fixed length.
    /// </summary>
    internal sealed class NaoyaCorridorPath
    {
        private readonly Vector3 start;
        private readonly Vector3 direction;
        private readonly float length;

        internal static NaoyaCorridorPath Build(Vector3 from, Vector3 aim, float span)
        {
            return new NaoyaCorridorPath(from, aim, span);
        }

        private NaoyaCorridorPath(Vector3 from, Vector3 aim, float span)
        {
            start = from;
            length = Mathf.Max(1f, span);
            if (aim.sqrMagnitude > 0.0001f)
            {
                aim.Normalize();
            }

            // The line runs level or upward; a downward aim has its vertical part dropped.
            Vector3 flat = new Vector3(aim.x, Mathf.Max(0f, aim.y), aim.z);
            direction = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;
        }

        internal float Span { get { return length; } }

        internal Vector3 Start { get { return start; } }

        internal Vector3 End { get { return start + direction * length; } }

        internal Vector3 PointAt(float arc)
        {
            return start + direction * Mathf.Clamp(arc, 0f, length);
        }

        internal Vector3 TangentAt(float arc)
        {
            return direction;
        }

        /// <summary>A point's place on the road and distance from it, measured only against the spine.</summary>
        internal float Closest(Vector3 point, float from, float to, out float at)
        {
            from = Mathf.Clamp(from, 0f, length);
            to = Mathf.Clamp(to, from, length);
            at = Mathf.Clamp(Vector3.Dot(point - start, direction), from, to);
            return Vector3.Distance(point, start + direction * at);
        }

        /// <summary>True while the point lies within the corridor's length plus reach of its start.</summary>
        internal bool Anywhere(Vector3 point, float reach)
        {
            float s = length + reach;
            return (point - start).sqrMagnitude <= s * s;
        }

        /// <summary>The arc reached by the point, searched in a window ahead of the given arc and never behind it.</summary>
        internal float Advance(Vector3 point, float from, float window)
        {
            Closest(point, from, from + Mathf.Max(1f, window), out float at);
            return Mathf.Max(from, at);
        }
    }
}
