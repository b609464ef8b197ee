// Stand-in for Valheim's GraphicsSettingsPreset (assembly_valheim).
public enum GraphicsSettingsPreset { Custom }
