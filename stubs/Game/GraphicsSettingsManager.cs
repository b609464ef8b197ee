// Stand-in for Valheim's GraphicsSettingsManager (assembly_valheim).
using UnityEngine;

public class GraphicsSettingsManager : MonoBehaviour
{
    public static GraphicsSettingsManager Instance { get; private set; }
    // The player's saved settings (the High preset) and the state applied to the running session.
    private GraphicsSettingsState m_settings = new GraphicsSettingsState { m_vegetation = ClutterSystem.Quality.High, m_ssao = 2, m_distantShadows = true, m_tesselation = true }, m_sessionSettings;
    private GraphicsSettingsPreset m_preset;

    private void Awake() { Instance = this; ApplyGraphicsSettingsToCurrentSession(); }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public GraphicsSettingsState GetCurrentSettingsWithCurrentPresetApplied(bool includeCustom, out GraphicsSettingsPreset preset, bool includeOverrides)
    {
        preset = m_preset;
        return m_settings;
    }

    private void ApplyGraphicsSettingsToCurrentSession() => m_sessionSettings = GetCurrentSettingsWithCurrentPresetApplied(true, out _, true);
}
