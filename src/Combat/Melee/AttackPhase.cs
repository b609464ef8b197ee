namespace BetterTweaks.Combat.Melee;

/// <summary>
/// Phase of the tracked melee attack. The default, Windup, also stands before the first attack.
/// </summary>
internal enum AttackPhase { Windup, Active, Recovery }
