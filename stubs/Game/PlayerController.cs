// Stand-in for Valheim's PlayerController, which feeds input to the local player (assembly_valheim).
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f, m_gamepadSens = 1f;
    public static bool m_invertMouse, m_invertCameraX, m_invertCameraY;
    static float takeInputDelay;
    Player m_character;

    void Awake() => m_character = GetComponent<Player>();

    void FixedUpdate()
    {
        if (takeInputDelay > 0f) { takeInputDelay -= Time.fixedDeltaTime; return; }
        if (m_character != Player.m_localPlayer) return;
        Vector3 move = new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"));
        m_character.SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), ZInput.GetButtonDown("AutoRun"), ZInput.GetButtonDown("Dodge"));
    }

    void LateUpdate()
    {
        if (m_character != Player.m_localPlayer) return;
        // Only the mouse delta turns the view here, and m_gamepadSens and the camera inversion
        // flags are never applied, unlike the game, which also turns the view from the gamepad
        // stick.
        Vector2 look = ZInput.GetMouseDelta() * m_mouseSens;
        if (m_invertMouse) look.y = -look.y;
        m_character.SetMouseLook(look);
    }

    static float Axis(string positive, string negative) => (ZInput.GetButton(positive) ? 1f : 0f) - (ZInput.GetButton(negative) ? 1f : 0f);
}
