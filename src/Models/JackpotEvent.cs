using MelonLoader;
using SwarmKit.Divine;
using SwarmKit.Economy;
using SwarmKit.Services;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppContent.Gameplay.MK8.UI.Texts.Pop_Up;
using Il2CppContent.Scripts.Instances.Gameplay;
using Il2CppContent.Scripts.Managers;
using Il2CppContent.Scripts.Data_Management.Attacks;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Entities.Stats;
using Il2CppContent.Scripts.Data_Management.Items;
using Il2CppContent.Scripts.Effects;
using Il2CppContent.Scripts.Instances;
using Il2CppContent.Scripts.Instances.Attacks;
using Il2CppContent.Scripts.Instances.Items;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Entities.Stats;
using Il2CppContent.Scripts.Instances.Obstacles;
using Il2CppContent.Scripts.Instances.Pickups;
using Il2CppContent.Scripts.Instances.Towers;
using Il2CppContent.Scripts.Pooling.Gadgets;
using Il2CppContent.Scripts.UI.DisplayUI;
using PopUp = Il2CppContent.Gameplay.MK8.UI.Texts.Pop_Up;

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
