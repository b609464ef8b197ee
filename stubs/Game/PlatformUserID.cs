// Stand-in for Splatform's PlatformUserID, carried by assembly_valheim.
namespace Splatform
{
    public struct PlatformUserID { }
}
