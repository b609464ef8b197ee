// Stand-in for Valheim's PlayerStatType (assembly_valheim).
public enum PlayerStatType { ItemStackAll }
