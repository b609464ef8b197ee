// Stand-in for Valheim's GraphicsSettingsManager (assembly_valheim).
using UnityEngine;

public class GraphicsSettingsManager : MonoBehaviour
{
    public static GraphicsSettingsManager Instance { get; private set; }
    private GraphicsSettingsState m_settings, m_sessionSettings;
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
