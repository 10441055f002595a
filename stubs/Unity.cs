// Stand-in for the Unity engine: only the members ServerRepicker and MenuLib's stand-in use; the example host advances the clock.
namespace UnityEngine;

public class MonoBehaviour
{
    public bool enabled { get; set; } = true;
}

public static class Time
{
    public static double realtimeSinceStartupAsDouble { get; set; }
}

public struct Vector2 { }

public class Transform { }

public class RectTransform : Transform { }
