// Stand-in for Valheim's Vector2s, a short zone (sector) coordinate (assembly_valheim).
using System;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s other && this == other;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => x + "," + y;
}
