// Stand-in for Unity's legacy input (KeyCode, Input) and the host queries (Screen, Application, SystemInfo): a headless 1920x1080 player.
using System.Collections.Generic;

namespace UnityEngine
{
  public enum KeyCode
  {
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37,
    Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
    LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
    Help = 315, Print, SysReq, Break, Menu,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
  }

  public static class Input
  {
    static readonly Dictionary<KeyCode, (bool down, int frame)> keys = new Dictionary<KeyCode, (bool, int)>();
    internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
    internal static void Set(KeyCode key, bool down) { if (GetKey(key) != down) keys[key] = (down, Time.frameCount + 1); }
    static (int taps, int frame) touch;
    internal static void Touch(int taps) => touch = (taps, Time.frameCount + 1);
    internal static void Reset() { keys.Clear(); axes.Clear(); mousePosition = Vector3.zero; touch = default; }
    /// <summary>
    /// There is at most one touch here; Unity counts every finger on the screen.
    /// </summary>
    public static int touchCount => touch.taps > 0 ? 1 : 0;
    public static Touch GetTouch(int index) => new Touch { tapCount = touch.taps, phase = touch.frame == Time.frameCount ? TouchPhase.Began : TouchPhase.Stationary };
    public static Vector3 mousePosition { get; internal set; }
    /// <summary>
    /// An axis that was never set gives 0 here; Unity throws an ArgumentException for an axis name
    /// not set up in the Input Manager.
    /// </summary>
    public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
    public static bool GetKey(KeyCode key) => keys.TryGetValue(key, out var s) && s.down;
    public static bool GetKeyDown(KeyCode key) => keys.TryGetValue(key, out var s) && s.down && s.frame == Time.frameCount;
    public static bool GetKeyUp(KeyCode key) => keys.TryGetValue(key, out var s) && !s.down && s.frame == Time.frameCount;
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
  }

  public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
  /// <summary>
  /// This stub has only phase and tapCount; Unity's Touch also carries position, fingerId and more.
  /// </summary>
  public struct Touch { public TouchPhase phase; public int tapCount; }

  public static class Screen
  {
    public static int width => 1920;
    public static int height => 1080;
  }

  public static class Application
  {
    public static string unityVersion => "6000.0.0f1";
  }

  public static class SystemInfo
  {
    // A headless run has no graphics device; the host sets one for a client with a screen.
    public static Rendering.GraphicsDeviceType graphicsDeviceType { get; internal set; } = Rendering.GraphicsDeviceType.Null;
  }

  public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.Rendering
{
  public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
  public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
