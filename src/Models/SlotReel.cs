/*
 * Mutable state of one slot-machine reel, kept in a plain class whose position, stop flag and step
 * table are read and written by the code that spins it.
 */
using UnityEngine.UI;

namespace SwarmKit.Jackpot.Models;

internal sealed class SlotReel
{
    public Image[] A, B;
    /// Position courante/finale, en cases fractionnaires : entière à l’arrêt, fractionnaire en défilant.
    public float Pos;
    /// Position au début de l’arrêt, pour caler le bombé sur la part restante.
    public float From;
    public int Land;
    public bool Stopping;
    /// Pas atteint par case clé, pour viser l’arrivée par le bas et ramener les autres reels à la même métrique.
    public readonly Dictionary<int, int> Seq = new();
}
