// Stand-in for Valheim's IDestructible (assembly_valheim).
public interface IDestructible
{
    DestructibleType GetDestructibleType();
}
