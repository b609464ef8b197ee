using System;
using System.Globalization;

namespace BetterTweaks.Combat.Archery.Animation
{
	// Replicated visual token. This is transport, not authority: never copy these fields into the game's
	// real player state or data the server uses for ammo, projectiles, damage, or skill.
	internal struct BowNetworkState
	{
		internal int Bow;    // Item prefab hash; 0 means empty.
		internal int Ammo;   // Ammo prefab hash; 0 means empty.
		internal int Pitch; // Pitch in tenths of a degree, limited to +-900 on decode.
		internal int Charge;// Draw amount, limited to 0..1000 on decode.
		internal int Flags;  // bit 0: drawing.
		internal int Cycle;    // Draw counter; never negative.
		internal int ShotCycle;// Cycle whose release was shot. -1 means none.
		internal int Yaw;      // Tenths of a degree, signed.
		internal bool HasYaw;
		/// <summary>
		/// A cycle whose release was already shot is not drawing, even while the flag bit stays
		/// set.
		/// </summary>
		internal bool Drawing { get { return (Flags & 1) != 0 && Cycle != ShotCycle; } }
		internal bool ShouldDraw(int suppressedCycle) { return Drawing && Cycle > suppressedCycle; }

		internal string Encode()
		{
			// Always writes version 2; TryDecode also accepts the yaw-less version 1 form.
			return string.Join("|", new[] { "2", I(Bow), I(Ammo), I(Pitch), I(Charge), I(Flags), I(Cycle), I(ShotCycle), I(Yaw) });
		}

		private static string I(int n) { return n.ToString(CultureInfo.InvariantCulture); }

		// Bounded and type-checked: a server, mod version, or malicious peer can write anything. Reject before any
		// derived transform is computed, so a bad value can only make decoding fail rather than move the mesh.
		internal static bool TryDecode(string value, out BowNetworkState state)
		{
			state = new BowNetworkState();
			// Nine invariant integers need at most 107 characters with separators, so 160 rejects
			// only oversized input before splitting.
			if (string.IsNullOrEmpty(value) || value.Length > 160) return false;

			string[] bits = value.Split('|');
			bool hasYaw = bits.Length == 9 && bits[0] == "2";
			// Version 1 carries seven numbers without yaw; version 2 adds yaw as the eighth. Any
			// other count or leading tag fails.
			if (!hasYaw && !(bits.Length == 8 && bits[0] == "1")) return false;
			int[] numbers = new int[hasYaw ? 8 : 7];
			for (int i = 0; i < numbers.Length; i++)
			{
				if (!int.TryParse(bits[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[i])) return false;
			}

			// Bow and Ammo hashes are not range-checked; Flags may only be 0 or 1.
			if (numbers[2] < -900 || numbers[2] > 900 || numbers[3] < 0 || numbers[3] > 1000 ||
				numbers[4] < 0 || numbers[4] > 1 || numbers[5] < 0 || numbers[6] < -1 ||
				(hasYaw && (numbers[7] < -1800 || numbers[7] > 1800))) return false;

			state = new BowNetworkState
			{
				Bow = numbers[0], Ammo = numbers[1], Pitch = numbers[2], Charge = numbers[3], Flags = numbers[4], Cycle = numbers[5], ShotCycle = numbers[6], Yaw = hasYaw ? numbers[7] : 0, HasYaw = hasYaw
			};
			return true;
		}
	}
}
