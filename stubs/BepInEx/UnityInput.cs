// Stand-in for BepInEx's UnityInput (BepInEx): the key state of whichever Unity input system runs, read here from UnityEngine.Input.
using UnityEngine;

namespace BepInEx
{
  public interface IInputSystem { bool GetKey(KeyCode key); bool GetKeyUp(KeyCode key); }

  public static class UnityInput
  {
    public static IInputSystem Current { get; } = new LegacyInput();
    sealed class LegacyInput : IInputSystem
    {
      public bool GetKey(KeyCode key) => Input.GetKey(key);
      public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
    }
  }
}
