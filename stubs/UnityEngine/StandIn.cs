// Stand-in for Unity's player loop and clock (Time): the host drives frames through StandIn.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public static class StandIn
  {
    internal static readonly List<Coroutine> routines = new List<Coroutine>();
    internal static readonly List<System.Action> readbacks = new List<System.Action>();
    internal static readonly List<Object> doomed = new List<Object>(); internal static bool framing;
    static readonly Dictionary<System.Type, int> orders = new Dictionary<System.Type, int>();
    static int Order(MonoBehaviour m)
    {
      var t = m.GetType();
      if (!orders.TryGetValue(t, out int o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
      return o;
    }

    public static void Frame(float deltaTime = 0.02f)
    {
      framing = true;
      try { Loop(deltaTime); }
      finally { framing = false; var gone = doomed.ToArray(); doomed.Clear(); foreach (var o in gone) Object.Kill(o); }
    }
    static void Loop(float deltaTime)
    {
      Time.frameCount++;
      Time.unscaledDeltaTime = deltaTime; Time.unscaledTime += deltaTime;
      // There is no time scale: deltaTime always equals the value passed to Frame, and fixedTime
      // advances by it too.
      Time.deltaTime = deltaTime; Time.time += Time.deltaTime; Time.fixedTime += Time.deltaTime;
      var done = readbacks.ToArray(); readbacks.Clear();
      foreach (var a in done) try { a(); } catch (System.Exception e) { Debug.LogException(e); }
      var all = Object.live.Values.OfType<MonoBehaviour>().OrderBy(Order).ToArray();
      foreach (var m in all) if (!m.started && m.isActiveAndEnabled) { m.started = true; m.Send("Start"); }
      // FixedUpdate runs exactly once per frame, unlike Unity, which runs it zero or more times to
      // keep fixed steps.
      Run(all, "FixedUpdate"); Run(all, "Update");
      foreach (var co in routines.ToArray()) if (co.Ready) co.Step();
      routines.RemoveAll(co => co.done);
      Run(all, "LateUpdate"); Run(all, "OnGUI");
    }
    static void Run(MonoBehaviour[] all, string message) { foreach (var m in all) if (m.started && m.isActiveAndEnabled) m.Send(message); }

    public static void Reset()
    {
      foreach (var g in Object.live.Values.OfType<GameObject>().Where(g => g.tr.p is null).ToArray()) Object.Kill(g);
      foreach (var o in Object.live.Values.ToArray()) Object.Kill(o);
      routines.Clear(); readbacks.Clear(); doomed.Clear();
      Time.frameCount = 0; Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.fixedTime = 0f;
      Input.Reset(); InputSystem.InputSystem.Reset(); GUILayout.Reset(); SystemInfo.graphicsDeviceType = Rendering.GraphicsDeviceType.Null;
    }

    public static void SetKey(KeyCode key, bool down) => Input.Set(key, down);
    // A finger on the screen from the next frame on, after the given number of quick taps; 0 lifts it.
    public static void SetTouch(int taps) => Input.Touch(taps);
    public static void SetAxis(string axisName, float value) => Input.axes[axisName] = value;
    public static void SetMousePosition(Vector3 position) => Input.mousePosition = position;
    public static void SetGraphicsDevice(Rendering.GraphicsDeviceType device) => SystemInfo.graphicsDeviceType = device;
  }

  public static class Time
  {
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float fixedTime { get; internal set; }
    /// <summary>
    /// Fixed and read-only, where Unity lets fixedDeltaTime be set.
    /// </summary>
    public static float fixedDeltaTime => 0.02f;
    public static int frameCount { get; internal set; }
  }
}
