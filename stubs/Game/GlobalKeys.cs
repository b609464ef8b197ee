// Stand-in for Valheim's GlobalKeys (assembly_valheim).
public enum GlobalKeys { NoCraftCost, TeleportAll }
