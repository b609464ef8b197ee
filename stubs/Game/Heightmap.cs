// Stand-in for Valheim's Heightmap (assembly_valheim): the terrain height limits.
using System;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// Biome values here run 0 to 7 in order, unlike Valheim's, where each biome is a separate bit
    /// flag.
    /// </summary>
    public enum Biome { None, Meadows, BlackForest, Mountain, Plains, Ocean, Mistlands, AshLands }

    public static float LevelTerrain(float baseHeight, float level) => (float)Math.Min(Math.Max(level, baseHeight - 8.0), baseHeight + 8.0);
    public static bool AtMaxWorldLevelDepth(float baseHeight, float height) => baseHeight - height >= 7.95f;
}
