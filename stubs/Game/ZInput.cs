// Stand-in for Valheim's ZInput: named buttons bound to Input System paths, and key, mouse and stick queries read from UnityEngine.Input (assembly_valheim).
// Game initializes it on Awake and updates it every frame.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public class ButtonDef
    {
        public string Name;
        public bool Rebindable;
        public InputAction ButtonAction;
        string m_kbmPath;
        readonly string m_gamepadPath;

        public ButtonDef(string name, string kbmPath, string gamepadPath) { Name = name; Rebindable = kbmPath != null; m_gamepadPath = gamepadPath; Rebind(kbmPath); }
        public string GetActionPath(bool kbm) => kbm ? m_kbmPath : m_gamepadPath;
        public void Rebind(string newPath)
        {
            m_kbmPath = newPath;
            ButtonAction = new InputAction(Name, InputActionType.Button, newPath);
            if (m_gamepadPath != null) ButtonAction.AddBinding(m_gamepadPath);
            ButtonAction.Enable();
        }
    }

    // Name, keyboard/mouse path (null: gamepad only, not rebindable), gamepad path.
    static readonly string[][] s_defaults =
    {
        new[] { "Attack", "<Mouse>/leftButton", "<Gamepad>/rightTrigger" }, new[] { "SecondaryAttack", "<Mouse>/middleButton", "<Gamepad>/rightShoulder" },
        new[] { "Block", "<Mouse>/rightButton", "<Gamepad>/leftTrigger" }, new[] { "Remove", "<Mouse>/middleButton", "<Gamepad>/buttonEast" },
        new[] { "Forward", "<Keyboard>/w", null }, new[] { "Backward", "<Keyboard>/s", null }, new[] { "Left", "<Keyboard>/a", null }, new[] { "Right", "<Keyboard>/d", null },
        new[] { "Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth" }, new[] { "Crouch", "<Keyboard>/leftCtrl", "<Gamepad>/rightStickButton" },
        new[] { "Run", "<Keyboard>/leftShift", "<Gamepad>/leftStickButton" }, new[] { "AutoRun", "<Keyboard>/q", null }, new[] { "Dodge", "<Keyboard>/leftAlt", "<Gamepad>/buttonEast" },
        new[] { "AltPlace", "<Keyboard>/leftShift", "<Gamepad>/leftShoulder" }, new[] { "Use", "<Keyboard>/e", "<Gamepad>/buttonWest" },
        new[] { "JoyButtonA", null, "<Gamepad>/buttonSouth" }, new[] { "JoyButtonB", null, "<Gamepad>/buttonEast" }, new[] { "JoyButtonX", null, "<Gamepad>/buttonWest" },
        new[] { "JoyButtonY", null, "<Gamepad>/buttonNorth" }, new[] { "JoyLTrigger", null, "<Gamepad>/leftTrigger" }, new[] { "JoyRTrigger", null, "<Gamepad>/rightTrigger" },
        new[] { "JoyRotate", null, "<Gamepad>/leftShoulder" }, new[] { "JoyDPadLeft", null, "<Gamepad>/dpad/left" }, new[] { "JoyDPadRight", null, "<Gamepad>/dpad/right" },
        new[] { "JoyDPadUp", null, "<Gamepad>/dpad/up" }, new[] { "JoyDPadDown", null, "<Gamepad>/dpad/down" },
    };

    public static ZInput instance;
    public static bool m_nonClassicFunctionality;
    readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static void Initialize() { instance = new ZInput(); instance.Load(); }

    // Creates the buttons with the keyboard bindings saved in PlatformPrefs ("kbmBinding_<name>"), else their defaults.
    public void Load()
    {
        m_buttons.Clear();
        foreach (string[] d in s_defaults) m_buttons[d[0]] = new ButtonDef(d[0], d[1] == null ? null : PlatformPrefs.GetString("kbmBinding_" + d[0], d[1]), d[2]);
    }

    // Button states are read from the Input System when asked, so a frame has nothing to sample here.
    public void Update(float dt) { }

    static bool Button(string name, Func<InputAction, bool> state) => instance != null && instance.m_buttons.TryGetValue(name, out ButtonDef b) && state(b.ButtonAction);
    public static bool GetButton(string name) => Button(name, a => a.IsPressed());
    public static bool GetButtonDown(string name) => Button(name, a => a.WasPressedThisFrame());
    public static bool GetButtonUp(string name) => Button(name, a => a.WasReleasedThisFrame());
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    public static Vector2 pointerPosition => new Vector2(Input.mousePosition.x, Input.mousePosition.y);
    public static float GetJoyRightStickX() => Input.GetAxis("JoyAxis 4");
    public static float GetJoyRightStickY() => Input.GetAxis("JoyAxis 5");
    public static Vector2 GetJoyLeftStick() => new Vector2(Input.GetAxis("JoyAxis 1"), Input.GetAxis("JoyAxis 2"));
    public static bool IsGamepadActive() => Gamepad.current != null;
    public static bool IsExclusiveGamepadActive() => IsGamepadActive();
    public static bool IsNonClassicFunctionality() => m_nonClassicFunctionality;
    public static bool IsTouchActive() => false;
    public static bool IsTouchPressedDown() => Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began;
    public static bool HasDoubleTapped() => Input.touchCount > 0 && Input.GetTouch(0).tapCount >= 2;
    public static string KeyCodeToDisplayName(KeyCode key) => key.ToString();

    static string KeyCodeToPath(KeyCode keyCode, bool logWarning)
    {
        if (keyCode >= KeyCode.Mouse0 && keyCode <= KeyCode.Mouse4) return "<Mouse>/" + new[] { "leftButton", "rightButton", "middleButton", "backButton", "forwardButton" }[keyCode - KeyCode.Mouse0];
        if (keyCode >= KeyCode.Alpha0 && keyCode <= KeyCode.Alpha9) return "<Keyboard>/" + (keyCode - KeyCode.Alpha0);
        if (keyCode >= KeyCode.Keypad0 && keyCode <= KeyCode.Keypad9) return "<Keyboard>/numpad" + (keyCode - KeyCode.Keypad0);
        string name = keyCode == KeyCode.LeftControl ? "leftCtrl" : keyCode == KeyCode.RightControl ? "rightCtrl" : keyCode == KeyCode.Return ? "enter" : keyCode.ToString();
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}
