// Stand-in for Valheim's DestructibleType (assembly_valheim).
public enum DestructibleType { Default, Character }
