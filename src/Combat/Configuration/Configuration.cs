/*
 * Declares each combat setting as a static Setting handle keyed by section and display text, and
 * reads its value from Plugin.Settings on every access. A setting given a non-zero third argument
 * is percentage-based, and its value is Plugin.Settings.Percent times that base. The rest read
 * through Plugin.Settings.Get. Setting itself caches no value.
 */
using BepInEx.Configuration;

namespace BetterTweaks.Combat.Configuration;

internal static class CombatConfig
{
	/// <summary>
	/// The section and key texts form the lookup and the field name plays no part, so
	/// PlayerSlideAngle reads "Player Slip Angle". Changing either text reads a different entry.
	/// </summary>
	internal static readonly Setting<bool> FreeSprintOutOfCombat = new("Movement", "Free Sprint Out of Combat");
    internal static readonly Setting<float> PlayerSlideAngle = new("Movement", "Player Slip Angle");

    /// <summary>
    /// Percentage-based with base 1; ArrowVelocity.Scale multiplies projectile speed by this value.
    /// </summary>
    internal static readonly Setting<float> ArrowVelocityMultiplier = new("Archery", "Arrow Velocity Multiplier", 1);
    /// <summary>
    /// Read by BowAccuracy.Calculate; when false, the vanilla spread is returned unchanged.
    /// </summary>
    internal static readonly Setting<bool> ImprovedBowAccuracy = new("Archery", "Improved Bow Accuracy");
    /// <summary>
    /// Read by BowDrawTime.Duration to choose ArcheryMath.DrawDuration over the plain Lerp for
    /// players holding a drawn bow.
    /// </summary>
    internal static readonly Setting<bool> ImprovedDrawTime = new("Archery", "Improved Draw Time");
    /// <summary>
    /// Gates both BowAimAnimation.Direction and BowAimCorrection.Correct; when off, both return
    /// their fallback direction.
    /// </summary>
    internal static readonly Setting<bool> ImprovedProjectileAlignment = new("Archery", "Improved Projectile Alignment");
	/// <summary>
	/// Combined with the Initialize flag in BowAimAnimation.Enabled, which the attack, cloth and
	/// shoulder hooks check.
	/// </summary>
	internal static readonly Setting<bool> DynamicVerticalBowAiming = new("Archery", "Dynamic Vertical Bow Aiming");

	internal static readonly Setting<bool> CombatTargetsOnly = new("Melee", "Combat Targets Only");
    /// <summary>
    /// Multiplier settings like this one use base 1, so their value is Percent times 1.
    /// </summary>
    internal static readonly Setting<float> Knockback = new("Melee", "Melee Knockback Multiplier", 1);
    internal static readonly Setting<float> BlockRecovery = new("Melee", "Attack to Block Recovery Multiplier", 1);
    internal static readonly Setting<float> StaminaRecovery = new("Melee", "Melee Stamina Recovery Adjustment");
    internal static readonly Setting<float> StaggerResistanceDuration = new("Melee", "Stagger Recovery Resistance Duration");
    internal static readonly Setting<float> StaggerResistance = new("Melee", "Stagger Recovery Resistance Multiplier", 1);
    internal static readonly Setting<bool> ImprovedCloseRange = new("Melee", "Improved Close Range Hit Detection");
    internal static readonly Setting<bool> ImprovedCombos = new("Melee", "Improved Combo Consistency");
    internal static readonly Setting<bool> SmoothMovement = new("Melee", "Smooth Attack Movement");
    internal static readonly Setting<float> MovementTransition = new("Melee", "Attack Movement Transition Duration");
    internal static readonly Setting<bool> VerticalMeleeAiming = new("Melee", "Vertical Melee Aiming");
    internal static readonly Setting<float> ParryWindow = new("Melee", "Parry Window");
    internal static readonly Setting<bool> PreventRangedParryStagger = new("Melee", "Prevent Ranged Parry Stagger");
    internal static readonly Setting<float> ParryStaminaCostMultiplier = new("Melee", "Parry Stamina Cost Multiplier", 1);
    internal static readonly Setting<float> ParryStaggerMultiplier = new("Melee", "Parry Stagger Multiplier", 1);
    internal static readonly Setting<float> ParryRawDamage = new("Melee", "Parry Raw Damage Contribution", 1);
    internal static readonly Setting<float> StaggerDecayDelay = new("Melee", "Enemy Stagger Decay Delay");
    internal static readonly Setting<float> StaggerDecayDuration = new("Melee", "Enemy Stagger Decay Duration");
    /// <summary>
    /// With base 2, the value is twice what Plugin.Settings.Percent returns for this key.
    /// </summary>
    internal static readonly Setting<float> StaggerDamageMultiplier = new("Melee", "Stagger Damage Multiplier", 2);
    internal static readonly Setting<bool> AttackMovement = new("Melee", "Attack Movement");
    internal static readonly Setting<float> KnifeMovement = new("Melee", "Knife Attack Movement", 1);
    internal static readonly Setting<float> SwordMovement = new("Melee", "Sword Attack Movement", 1);
    internal static readonly Setting<float> AxeMovement = new("Melee", "Axe Attack Movement", 1);
    internal static readonly Setting<float> ClubMovement = new("Melee", "Club Attack Movement", 1);
    internal static readonly Setting<float> SpearMovement = new("Melee", "Spear Attack Movement", 1);
    internal static readonly Setting<float> AtgeirMovement = new("Melee", "Atgeir Attack Movement", 1);
    internal static readonly Setting<float> TwoHandedSwordMovement = new("Melee", "Two-Handed Sword Attack Movement", 1);
    internal static readonly Setting<float> BattleaxeMovement = new("Melee", "Battleaxe Attack Movement", 1);
    internal static readonly Setting<float> UnarmedMovement = new("Melee", "Unarmed Attack Movement", 1);
    internal static readonly Setting<bool> AttackDirectionalControl = new("Melee", "Attack Directional Control");
    internal static readonly Setting<bool> CombatInputBuffer = new("Melee", "Combat Input Buffer");
    internal static readonly Setting<float> InputBufferDuration = new("Melee", "Input Buffer Duration");
    internal static readonly Setting<bool> SpearThrusts = new("Melee", "Spear Thrust Improvements");
    internal static readonly Setting<float> SpearThrustSpeed = new("Melee", "Spear Thrust Speed Multiplier", 1);
    internal static readonly Setting<float> SpearThrustReach = new("Melee", "Spear Thrust Reach");
}

/// <summary>
/// A typed handle for one config entry, holding the lookup texts and the percentage base.
/// </summary>
internal sealed class Setting<T>
{
	private readonly string section;
	private readonly string key;
	/// <summary>
	/// Zero marks a plain setting read through Get&lt;T&gt;; any other value marks a percentage
	/// setting scaled by it.
	/// </summary>
	private readonly float percentageBase;

	internal Setting(string section, string key, float percentageBase = 0)
	{
		this.section = section;
		this.key = key;
		this.percentageBase = percentageBase;
	}

	internal T Value
	{
		get
		{
			// The product is boxed and unboxed to T, which needs T to be the product's exact type.
			// Every percentage setting above is a Setting<float>, and a Setting<bool> given a base
			// would throw InvalidCastException.
			return percentageBase != 0
				? (T)(object)(Plugin.Settings.Percent(section, key) * percentageBase)
				: Plugin.Settings.Get<T>(section, key);
		}
	}
}
