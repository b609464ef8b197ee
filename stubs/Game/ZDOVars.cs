// Stand-in for Valheim's ZDOVars, the hashes of shared ZDO value names (assembly_valheim).
public static class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_drops = "drops".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_lookTarget = "LookTarget".GetStableHashCode();
}
