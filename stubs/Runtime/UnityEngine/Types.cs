// Stand-in for the Unity engine (UnityEngine): maths, colours, the screen and GUI drawing, textures and key codes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp01(float v) => Math.Max(0f, Math.Min(1f, v));
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, writable values, unlike Unity, whose Screen.width and height are read-only and
        /// report the real resolution.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class GUI
    {
        /// <summary>What OnGUI drew this frame, in order: the rectangle and the colour it was drawn in.</summary>
        public static readonly List<(Rect rect, Color color)> drawn = new List<(Rect, Color)>();
        public static Color color = Color.white;

        public static void DrawTexture(Rect position, Texture image)
        {
            // Records the rectangle and the current GUI.color instead of drawing, and a missing
            // texture records nothing.
            if (image) drawn.Add((position, color));
        }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        private readonly int width;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        /// <summary>
        /// Does nothing, unlike Unity, where Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    /// <summary>Art is not part of the stand-in: every sprite is a blank placeholder.</summary>
    public class Sprite : Object { }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0, Mouse1, Mouse2
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text { get; set; }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>The stand-in game always plays the host, so the server is active.</summary>
    public static class NetworkServer
    {
        public static bool active = true;
    }
}
