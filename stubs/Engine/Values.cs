// Stand-in for the Unity engine's value types and math helpers, as far as this plug-in and the
// stand-in game use them.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Sin(float value) => MathF.Sin(value);
        public static float Abs(float value) => Math.Abs(value);
        public static float Sqrt(float value) => MathF.Sqrt(value);
        public static float Sign(float value) => value >= 0f ? 1f : -1f;
        /// <summary>
        /// Not clamped to 0..length here, unlike Unity.
        /// </summary>
        public static float Repeat(float value, float length) => value - MathF.Floor(value / length) * length;
    }

    public enum KeyCode { LeftShift = 304, RightControl = 305, LeftControl = 306 }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The mouse whose wheel the host turns; scroll holds the value of the current frame.
    /// </summary>
    public sealed class Mouse
    {
        public static Mouse current { get; set; } = new();
        public Vector2Control scroll { get; } = new();
    }

    public sealed class Vector2Control
    {
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }
}
