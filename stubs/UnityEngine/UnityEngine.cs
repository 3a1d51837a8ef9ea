// Stand-in for the Unity engine: a plain replacement for the few UnityEngine members that
// WheelDisc.cs calls, so the script builds and runs outside Unity. It is not the engine: nothing here
// calls Start or FixedUpdate; whoever plays the engine (the example, the tests) does.
using System;

namespace UnityEngine
{
    public enum Space
    {
        World,
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 back { get { return new Vector3(0f, 0f, -1f); } }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return fromNumerics(toNumerics(lhs) * toNumerics(rhs));
        }

        // the rotation of angle degrees about axis.
        internal static Quaternion angleAxis(float angle, Vector3 axis)
        {
            var unit = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(axis.x, axis.y, axis.z));
            return fromNumerics(System.Numerics.Quaternion.CreateFromAxisAngle(unit, angle * MathF.PI / 180f));
        }

        private static System.Numerics.Quaternion toNumerics(Quaternion q)
        {
            return new System.Numerics.Quaternion(q.x, q.y, q.z, q.w);
        }

        private static Quaternion fromNumerics(System.Numerics.Quaternion q)
        {
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }
    }

    public class Transform
    {
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            // Space.World: the new rotation is applied after the current one.
            rotation = Quaternion.angleAxis(angle, axis) * rotation;
        }
    }

    public class MonoBehaviour
    {
        public Transform transform { get; } = new Transform();
    }

    public static class Time
    {
        // the engine's fixed step; whoever plays the engine may set another.
        public static float deltaTime { get; set; } = 0.02f;
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
