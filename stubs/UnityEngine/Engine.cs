// Stands in for the Unity engine's maths and frame loop (Vector3, Mathf, Time, Random, and the
// player loop that calls Start once and then Update on every live behaviour each frame).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);

    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
    {
        var distance = Distance(current, target);
        return distance <= maxDistanceDelta || distance == 0f
            ? target
            : current + (target - current) * (maxDistanceDelta / distance);
    }

    public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
}

public static class Mathf
{
    public static bool Approximately(float a, float b) =>
        MathF.Abs(b - a) < MathF.Max(1E-06f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
}

public static class Time
{
    public static float deltaTime { get; internal set; }
}

public static class Random
{
    private static readonly System.Random source = new();

    // The maximum is exclusive, as for the engine's integer overload.
    public static int Range(int minInclusive, int maxExclusive) => source.Next(minInclusive, maxExclusive);
}

public static class Engine
{
    // Runs one frame: Start before a behaviour's first Update, then Update, for every behaviour
    // whose object is alive and active.
    public static void RunFrame(float deltaTime = 1f / 60f)
    {
        Time.deltaTime = deltaTime;
        MonoBehaviour.live.RemoveAll(b => b == null);
        foreach (var behaviour in new List<MonoBehaviour>(MonoBehaviour.live))
        {
            if (behaviour == null || !behaviour.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (!behaviour.started)
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }
            behaviour.Call("Update");
        }
    }
}
