/*
 * Mutable state of one slot-machine reel, kept in a plain class whose position, stop flag and card
 * table are read and written by the code that spins it.
 */
using UnityEngine.UI;

namespace SwarmKit.Jackpot.Models;

internal sealed class SlotReel
{
    public Image[] Current, Next;
    /// Position courante/finale, en cases fractionnaires : entière à l’arrêt, fractionnaire en défilant.
    public float Pos;
    /// Position au début de l’arrêt, pour caler le bombé sur la part restante.
    public float From;
    public int Land;
    public bool Stopping;
    /// Symbole de chaque carte déjà tirée, par numéro de carte ; celui de la carte d’arrivée est posé d’avance.
    public readonly Dictionary<int, int> Cards = new();
}
