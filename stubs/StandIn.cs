/*
 * Stand-in only: the host's loop that the real engine runs by itself. It steps frames (time,
 * updates, coroutines, delayed destroys), presses keys for the next frame, and collects every
 * line the stand-ins print so that a run can be read.
 */
using System.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn;

/// <summary>Every printed line of the stand-ins and of MelonLogger, in order.</summary>
public static class Output
{
    private static readonly List<string> All = new();

    public static void Write(string line)
    {
        lock (All) All.Add(line);
        Console.WriteLine(line);
    }

    public static string[] Lines { get { lock (All) return All.ToArray(); } }

    public static void Clear() { lock (All) All.Clear(); }
}

/// <summary>The engine's frame: Unity runs it; here the host steps it.</summary>
public static class Engine
{
    /// <summary>Called once a frame after the behaviours' updates, as MelonLoader's OnUpdate is.</summary>
    public static event Action Updating;
    /// <summary>Called first in each frame, before any update (the network's receive).</summary>
    public static event Action Polling;

    internal static readonly List<GameObject> Scene = new();
    private static readonly List<Routine> Routines = new();
    private static readonly List<(Object Target, float At)> Doomed = new();
    private static readonly List<(KeyCode Key, KeyCode[] Held)> Pressed = new();

    /// <summary>Runs one frame of <paramref name="seconds"/> of real time.</summary>
    public static void Frame(float seconds = 1 / 60f)
    {
        Input.Down.Clear();
        Input.Held.Clear();
        foreach (var (key, held) in Pressed)
        {
            Input.Down.Add(key);
            Input.Held.Add(key);
            Input.Held.UnionWith(held);
        }
        Pressed.Clear();

        Time.unscaledDeltaTime = seconds;
        Time.unscaledTime += seconds;
        Time.deltaTime = seconds * Time.timeScale;
        Time.time += Time.deltaTime;

        Polling?.Invoke();
        foreach (var go in Scene.ToArray())
            if (go && go.activeInHierarchy)
                foreach (var behaviour in go.Components.OfType<MonoBehaviour>().ToArray())
                    if (behaviour && behaviour.enabled) behaviour.Update();
        Updating?.Invoke();

        foreach (var routine in Routines.ToArray())
            if (!routine.Step()) Routines.Remove(routine);

        foreach (var doomed in Doomed.ToArray())
            if (Time.time >= doomed.At)
            {
                Doomed.Remove(doomed);
                Object.DestroyImmediate(doomed.Target);
            }
    }

    /// <summary>Runs frames for <paramref name="seconds"/> of play, 60 a second.</summary>
    public static void Run(float seconds)
    {
        for (var n = (int)Math.Round(seconds * 60); n > 0; n--) Frame();
    }

    /// <summary>Presses a key during the next frame, with the modifiers held.</summary>
    public static void Press(KeyCode key, params KeyCode[] held) => Pressed.Add((key, held));

    /// <summary>An empty scene; time goes on, as it does in one process.</summary>
    public static void Reset()
    {
        foreach (var go in Scene.ToArray()) Object.DestroyImmediate(go);
        Scene.Clear();
        Routines.Clear();
        Doomed.Clear();
        Pressed.Clear();
        Input.Down.Clear();
        Input.Held.Clear();
        Time.timeScale = 1;
    }

    internal static void Start(IEnumerator routine, MonoBehaviour owner)
    {
        var running = new Routine(routine, owner);
        if (running.Step()) Routines.Add(running);
    }

    internal static void DestroyLater(Object target, float delay) => Doomed.Add((target, Time.time + delay));

    private sealed class Routine
    {
        private readonly Stack<IEnumerator> _stack = new();
        private readonly MonoBehaviour _owner;
        private readonly bool _owned;
        private float _until;
        private bool _realtime;

        internal Routine(IEnumerator routine, MonoBehaviour owner)
        {
            _stack.Push(routine);
            _owner = owner;
            _owned = owner is not null;
        }

        /// <summary>Advances it if its wait is over; false once it has ended.</summary>
        internal bool Step()
        {
            if (_owned && (!_owner || !_owner.gameObject.activeInHierarchy)) return false;
            if ((_realtime ? Time.unscaledTime : Time.time) < _until) return true;
            _until = 0;
            while (_stack.Count > 0)
            {
                bool more;
                try { more = _stack.Peek().MoveNext(); }
                catch (Exception e)
                {
                    Output.Write($"[Unity] exception in a coroutine: {e}");
                    return false;
                }
                if (!more) { _stack.Pop(); continue; }
                switch (_stack.Peek().Current)
                {
                    case WaitForSeconds wait: _realtime = false; _until = Time.time + wait.Seconds; return true;
                    case WaitForSecondsRealtime wait: _realtime = true; _until = Time.unscaledTime + wait.Seconds; return true;
                    case IEnumerator nested: _stack.Push(nested); continue;
                    default: return true;
                }
            }
            return false;
        }
    }
}
