// Stand-in for Valheim's StringExtensionMethods (assembly_valheim).
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str) { unchecked { int hash = 5381; foreach (char c in str) hash = (hash << 5) + hash ^ c; return hash; } }
}
