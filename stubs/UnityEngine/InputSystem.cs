// Stand-in for Unity's Input System package (UnityEngine.InputSystem): devices whose buttons read the key states the host sets through StandIn.SetKey.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
  public class InputControl
  {
    internal string name;
    public InputDevice device { get; internal set; }
  }
  public class InputDevice : InputControl
  {
    internal readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
    internal InputDevice(string name) { this.name = name; device = this; }
    public string path => "/" + name;
    internal ButtonControl Button(string name, KeyCode key) { var b = new ButtonControl(key) { name = name, device = this }; controls[name] = b; return b; }
    internal virtual InputControl Resolve(string name) => controls.TryGetValue(name, out var c) ? c : null;
  }
  // Keys resolve by their Input System names ("a", "1", "leftCtrl", "numpad4", ...) to the KeyCode they read.
  public sealed class Keyboard : InputDevice
  {
    static readonly Dictionary<string, KeyCode> aliases = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
    { ["enter"] = KeyCode.Return, ["leftCtrl"] = KeyCode.LeftControl, ["rightCtrl"] = KeyCode.RightControl, ["backquote"] = KeyCode.BackQuote, ["numpadEnter"] = KeyCode.KeypadEnter };
    Keyboard() : base("Keyboard") { }
    /// <summary>
    /// In this stub Keyboard.current is a fixed instance and is never null. In Unity it is null
    /// when no keyboard device is present.
    /// </summary>
    public static Keyboard current { get; } = new Keyboard();
    internal override InputControl Resolve(string name)
    {
      var found = base.Resolve(name); if (found != null) return found;
      KeyCode key;
      if (name.Length == 1 && char.IsDigit(name[0])) key = KeyCode.Alpha0 + (name[0] - '0');
      else if (name.Length == 7 && name.StartsWith("numpad", StringComparison.OrdinalIgnoreCase) && char.IsDigit(name[6])) key = KeyCode.Keypad0 + (name[6] - '0');
      else if (!aliases.TryGetValue(name, out key) && !(Enum.TryParse(name, true, out key) && Enum.IsDefined(typeof(KeyCode), key) && key < KeyCode.Mouse0)) return null;
      return Button(name, key);
    }
  }
  public sealed class Mouse : InputDevice
  {
    Mouse() : base("Mouse")
    {
      Button("leftButton", KeyCode.Mouse0); Button("rightButton", KeyCode.Mouse1); Button("middleButton", KeyCode.Mouse2);
      Button("backButton", KeyCode.Mouse3); Button("forwardButton", KeyCode.Mouse4);
    }
    /// <summary>
    /// As with the keyboard, Mouse.current here always exists. In Unity it is null when no mouse is
    /// connected.
    /// </summary>
    public static Mouse current { get; } = new Mouse();
  }
  // Gamepad buttons read KeyCode.JoystickButton0..15: South, East, West, North, left/right shoulder, (6, 7 unused), left/right stick button, d-pad up/right/down/left, left/right trigger.
  public class Gamepad : InputDevice
  {
    public Gamepad() : base("Gamepad")
    {
      buttonSouth = Button("buttonSouth", KeyCode.JoystickButton0); buttonEast = Button("buttonEast", KeyCode.JoystickButton1);
      buttonWest = Button("buttonWest", KeyCode.JoystickButton2); buttonNorth = Button("buttonNorth", KeyCode.JoystickButton3);
      leftShoulder = Button("leftShoulder", KeyCode.JoystickButton4); rightShoulder = Button("rightShoulder", KeyCode.JoystickButton5);
      leftStickButton = Button("leftStickButton", KeyCode.JoystickButton8); rightStickButton = Button("rightStickButton", KeyCode.JoystickButton9);
      dpad = new DpadControl { up = Button("dpad/up", KeyCode.JoystickButton10), right = Button("dpad/right", KeyCode.JoystickButton11), down = Button("dpad/down", KeyCode.JoystickButton12), left = Button("dpad/left", KeyCode.JoystickButton13) };
      leftTrigger = Button("leftTrigger", KeyCode.JoystickButton14); rightTrigger = Button("rightTrigger", KeyCode.JoystickButton15);
    }
    public static Gamepad current { get; internal set; }
    public ButtonControl buttonSouth { get; }
    public ButtonControl buttonEast { get; }
    public ButtonControl buttonWest { get; }
    public ButtonControl buttonNorth { get; }
    public ButtonControl leftShoulder { get; }
    public ButtonControl rightShoulder { get; }
    public ButtonControl leftTrigger { get; }
    public ButtonControl rightTrigger { get; }
    public ButtonControl leftStickButton { get; }
    public ButtonControl rightStickButton { get; }
    public DpadControl dpad { get; }
  }

  public static class InputSystem
  {
    // The host connects a gamepad with AddDevice<Gamepad>(); StandIn.Reset disconnects it.
    public static T AddDevice<T>() where T : InputDevice, new() { var d = new T(); if (d is Gamepad g) Gamepad.current = g; return d; }
    public static InputControl FindControl(string path)
    {
      var parts = (path ?? "").TrimStart('/').Split(new[] { '/' }, 2);
      string head = parts[0].Trim('<', '>');
      var device = new InputDevice[] { Keyboard.current, Mouse.current, Gamepad.current }.FirstOrDefault(d => d != null && string.Equals(d.name, head, StringComparison.OrdinalIgnoreCase));
      return device == null || parts.Length == 1 ? device : device.Resolve(parts[1]);
    }
    internal static void Reset() => Gamepad.current = null;
  }

  public enum InputActionType { Value, Button, PassThrough }
  public sealed class InputAction
  {
    readonly List<string> bindings = new List<string>(); bool enabled;
    /// <summary>
    /// The name and type arguments are ignored in this stub. Unity's InputAction keeps them and
    /// exposes the name through its name property.
    /// </summary>
    public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null) { if (binding != null) bindings.Add(binding); }
    public void Enable() => enabled = true;
    public void AddBinding(string path) => bindings.Add(path);
    public InputControl[] controls => bindings.Select(InputSystem.FindControl).Where(c => c != null).ToArray();
    public bool IsPressed() => enabled && controls.OfType<ButtonControl>().Any(b => b.isPressed);
    public bool WasPressedThisFrame() => enabled && controls.OfType<ButtonControl>().Any(b => b.wasPressedThisFrame);
    public bool WasReleasedThisFrame() => enabled && controls.OfType<ButtonControl>().Any(b => b.wasReleasedThisFrame);
  }
}

namespace UnityEngine.InputSystem.Controls
{
  public class ButtonControl : InputControl
  {
    readonly KeyCode key;
    internal ButtonControl(KeyCode key) { this.key = key; }
    public bool isPressed => Input.GetKey(key);
    public bool wasPressedThisFrame => Input.GetKeyDown(key);
    public bool wasReleasedThisFrame => Input.GetKeyUp(key);
  }
  public sealed class DpadControl : InputControl
  {
    public ButtonControl up { get; internal set; }
    public ButtonControl down { get; internal set; }
    public ButtonControl left { get; internal set; }
    public ButtonControl right { get; internal set; }
  }
}
