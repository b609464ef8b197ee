// Stand-in for Valheim's SaveSystem and SaveSystemSessionFlags (assembly_valheim).
using System;

[Flags] public enum SaveSystemSessionFlags { None = 0, BlockSaving = 1 }

public static class SaveSystem
{
    static SaveSystemSessionFlags s_sessionFlags;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;
}
