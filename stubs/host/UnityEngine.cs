// Stand-in for the Unity engine: vectors, time, game objects, components and the frame loop. It
// renders nothing; components get Awake when added, Update each frame and OnApplicationQuit on quit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public float sqrMagnitude => x * x + y * y;
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 up => new Vector3(0, 1, 0);
    public float magnitude => MathF.Sqrt(Dot(this, this));
    public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1;
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => vector - planeNormal * (Dot(vector, planeNormal) / Dot(planeNormal, planeNormal));
    public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) => vector.magnitude > maxLength ? vector.normalized * maxLength : vector;
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public static class Time
{
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
}

public sealed class GameObject
{
    private readonly List<Component> components = new List<Component>();
    public GameObject(string name) => this.name = name;
    public string name { get; }
    public Transform transform { get; } = new Transform();
    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        components.Add(component);
        Application.Live.Add(component);
        Application.Send(component, "Awake");
        return component;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour { }

public sealed class Camera : Behaviour { }

public sealed class Transform
{
    private Vector3 facing = new Vector3(0, 0, 1);
    public Vector3 position;
    public Vector3 forward { get => facing; set => facing = value.normalized; }
    public Vector3 right => Vector3.Cross(Vector3.up, facing).normalized;
}

public static class Application
{
    /// <summary>
    /// RunFrame sends Update to each component in this list even when its enabled is false, unlike
    /// Unity, which skips disabled behaviours.
    /// </summary>
    internal static readonly List<Component> Live = new List<Component>();
    /// <summary>The stand-in's frame: Update on every live component, in the order they were added.</summary>
    public static void RunFrame() { foreach (Component component in Live.ToArray()) Send(component, "Update"); }
    /// <summary>OnApplicationQuit on every live component; the scene ends with it.</summary>
    public static void Quit()
    {
        // Unlike Unity's Quit, which ends the player, this only sends OnApplicationQuit and
        // empties the list, so the program runs on after it.
        Component[] quitting = Live.ToArray();
        Live.Clear();
        foreach (Component component in quitting) Send(component, "OnApplicationQuit");
    }
    internal static void Send(Component component, string message) =>
        component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
}
