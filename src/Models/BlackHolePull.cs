/*
 * Per-pickup state of a black-hole pull, held in a plain mutable class with no logic: orbit
 * radius, angle and height, how long the pull lasts and how many turns it makes before absorption.
 */
using Il2CppContent.Scripts.Instances.Pickups;

namespace SwarmKit.Jackpot.Models;

/// <summary>Un pickup aspiré par le trou noir : orbite resserrée avant d'être absorbé.</summary>
internal sealed class BlackHolePull
{
    public Pickup Pickup;
    /// <summary>Distance au centre, autour duquel le pickup tourne.</summary>
    public float Radius;
    /// <summary>Angle orbital courant.</summary>
    public float Angle;
    /// <summary>Hauteur, qui remonte au fil de l'aspiration jusqu'à l'absorption.</summary>
    public float Height;
    public float Duration;
    /// <summary>Tours complets accomplis à l'approche du trou, un pour les autres.</summary>
    public float Turns;
}
