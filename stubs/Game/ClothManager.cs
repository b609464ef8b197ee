// Stand-in for MagicaCloth2's ClothManager, the cloth simulation manager carried by assembly_valheim.
namespace MagicaCloth2
{
    public class ClothManager
    {
        public void ClothUpdate() { }
    }
}
