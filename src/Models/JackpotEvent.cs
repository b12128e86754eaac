using MelonLoader;
using SwarmKit.Services;
using UnityEngine;
using UnityEngine.UI;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;

namespace SwarmKit.Jackpot.Models;

/// Entrée du bocal : une clé, un texte, un symbole, et l'effet.
internal sealed record JackpotEvent(
    string Key,
    string Name,
    Func<Sprite> Symbol,
    Action<Player> Run,
    int Horde = 0,            // ennemis convoqués au lancement
    Action<Player> Show = null, // explication : le toast sur place, sinon le texte d'effet
    bool Alert = false);      // rouge, pour les mauvaises nouvelles
