// Stand-in for Valheim's ZDOExtraData, the lookup of ZDOs by stored value (assembly_valheim).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }
    static readonly System.Type[] s_types = { typeof(float), typeof(Vector3), typeof(Quaternion), typeof(int), typeof(long), typeof(string), typeof(byte[]) };

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash) =>
        ZDOMan.instance == null ? new List<ZDOID>() : ZDOMan.instance.m_objectsByID.Values.Where(z => z.m_values.ContainsKey((s_types[(int)type], hash))).Select(z => z.m_uid).ToList();
}
