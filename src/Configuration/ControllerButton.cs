namespace BetterTweaks;

/// <summary>Gamepad buttons a quick slot or its modifier can be bound to; None leaves it unbound.</summary>
public enum ControllerButton
{
    None, DPadUp, DPadRight, DPadDown, DPadLeft, ButtonA, ButtonB, ButtonX, ButtonY,
    LeftBumper, RightBumper, LeftTrigger, RightTrigger, LeftStick, RightStick
}
