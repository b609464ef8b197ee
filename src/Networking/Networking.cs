/*
 * Holds per-connection handshake state and a compact binary format for shared map pins.
 * ConnectionGate moves from a hello, to an expected configuration token, to Ready once the peer
 * acknowledges that token. Initial peer-info bytes that arrive earlier are held by Defer and
 * released by TakePending only after Ready. PermitUnmodified is the separate path for peers that
 * never sent a hello. SharedPin validates name length, type and coordinates on both Encode and
 * Decode, and rejects bad records with FormatException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BetterTweaks.Networking;

/// <summary>Bounds both capability metadata and, once peer metadata is deferred, Valheim's entire handshake.</summary>
internal sealed class ConnectionGate
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, the largest peer-info payload Defer will hold.
    /// </summary>
    internal const int MaximumPeerInfoBytes = 1 << 20;
    internal bool HasHello { get; private set; }
    internal bool Ready { get; private set; }
    /// <summary>True for a confirmed vanilla peer, or a client that cannot parse server modifications.</summary>
    internal bool Unmodified { get; private set; }
    internal bool AwaitingConfiguration => expected != null;
    string? expected;
    byte[]? pending;
    int position;

    internal bool AcceptHello()
    {
        // Once a peer has been accepted as unmodified, a later hello throws instead of mixing into
        // that state. A repeated hello only returns false.
        if (Unmodified) throw new InvalidOperationException("Late master handshake requires reconnecting.");
        if (HasHello) return false;
        HasHello = true;
        return true;
    }
    internal void ExpectConfiguration(string token)
    {
        if (!HasHello || string.IsNullOrEmpty(token)) throw new InvalidOperationException("Configuration before handshake.");
        expected = token;
    }
    internal bool Acknowledge(string token)
    {
        // The token must match exactly under ordinal comparison. It is consumed on success, so a
        // second acknowledgement returns false.
        if (!HasHello || expected == null || !string.Equals(token, expected, StringComparison.Ordinal)) return false;
        Ready = true; expected = null; return true;
    }
    internal void Defer(byte[] bytes, int readPosition)
    {
        if (Ready) throw new InvalidOperationException("Connection is already ready.");
        if (bytes == null || bytes.Length > MaximumPeerInfoBytes || readPosition < 0 || readPosition > bytes.Length)
            throw new FormatException("Invalid peer-info size or position.");
        if (pending != null)
        {
            // A duplicate packet with identical bytes and position is ignored, while any different
            // one throws. The buffer is cloned so later changes to the caller's array do not alter
            // it.
            if (position == readPosition && pending.SequenceEqual(bytes)) return;
            throw new FormatException("Conflicting initial peer-info packets.");
        }
        pending = (byte[])bytes.Clone();
        position = readPosition;
    }
    internal byte[]? TakePending(out int readPosition)
    {
        // readPosition is always set, but bytes come back only once Ready. Taking them clears
        // pending, so they are handed out once.
        readPosition = position;
        if (!Ready) return null;
        byte[]? bytes = pending;
        pending = null;
        return bytes;
    }
    internal void PermitUnmodified()
    {
        // Fallback is allowed only before any hello, and it marks the connection both unmodified
        // and ready.
        if (HasHello) throw new InvalidOperationException("Incomplete master handshake cannot fall back to vanilla.");
        Unmodified = Ready = true;
    }
}

/// <summary>Wire-stable pin whose display name and map position are server-owned.</summary>
internal sealed class SharedPin
{
    internal string Name = "";
    internal float X, Y, Z;
    internal int Type;
    internal bool Checked, Deleted;
    /// <summary>
    /// X and Z are rounded to one decimal with invariant culture, and Y is not included. For
    /// example, type 3 at X 10.04, Z -5.06 named Camp gives "3|10.0|-5.1|Camp".
    /// </summary>
    internal string Id => string.Format(CultureInfo.InvariantCulture, "{0}|{1:F1}|{2:F1}|{3}", Type, X, Z, Name);
    // Death is deliberately not shareable: the client Death pin is just a personal teleport marker.
    internal static bool Shareable(int type) => type is >= 0 and <= 3 or 6 or 9 or >= 14 and <= 17;
    /// <summary>
    /// Coordinates must be finite and within ±100000, and the name may have at most 256 characters.
    /// </summary>
    internal bool Valid => Name != null && Name.Length <= 256 && Shareable(Type) && Finite(X) && Finite(Y) && Finite(Z);
    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 100000f;
    internal SharedPin Copy() => (SharedPin)MemberwiseClone();
    internal bool Same(SharedPin? other) => other != null && X == other.X && Y == other.Y && Z == other.Z && Type == other.Type &&
        (Name ?? "") == (other.Name ?? "") && Checked == other.Checked && Deleted == other.Deleted;
    /// <summary>
    /// Decode checks this size before reading anything.
    /// </summary>
    internal const int MaxBytes = 1100;
    internal byte[] Encode()
    {
        if (!Valid) throw new FormatException("Invalid shared pin");
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream, Encoding.UTF8);
        // The field order must match Decode exactly: length-prefixed UTF-8 name, three floats, int
        // type, then two bools.
        writer.Write(Name); writer.Write(X); writer.Write(Y); writer.Write(Z);
        writer.Write(Type); writer.Write(Checked); writer.Write(Deleted);
        return stream.ToArray();
    }
    internal static SharedPin Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length > MaxBytes) throw new FormatException("Shared pin exceeds limit");
        using MemoryStream stream = new(bytes);
        using BinaryReader reader = new(stream, new UTF8Encoding(false, true));
        SharedPin pin = new() { Name = reader.ReadString(), X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(),
            Type = reader.ReadInt32(), Checked = reader.ReadBoolean(), Deleted = reader.ReadBoolean() };
        // Trailing bytes after the last field also reject the record. Input that is cut short
        // already throws from the reader.
        if (!pin.Valid || stream.Position != stream.Length) throw new FormatException("Invalid shared pin record");
        return pin;
    }
}
