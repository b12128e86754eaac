/*
 * Base of SwarmKit's mods. MelonLoader's init becomes OnModInitialize; each of its updates first
 * raises OnGameReady once the game's data is loaded, then OnRunStarted or OnRunEnded when the
 * game's run changes, then OnModUpdate.
 */
using Il2CppContent.Scripts.Data_Management.Stages;
using MelonLoader;
using SwarmKit.Services;

namespace SwarmKit;

/// <summary>Un mod SwarmKit : les moments du jeu plutôt que les appels de MelonLoader.</summary>
public abstract class SwarmKitMod : MelonMod
{
    private bool _ready;
    /// <summary>The stage of the run going on at the last update, null between runs.</summary>
    private StageSo _stage;

    public override void OnInitializeMelon() => OnModInitialize();

    public override void OnUpdate()
    {
        if (!_ready && Game.IsReady)
        {
            _ready = true;
            OnGameReady();
        }

        var stage = Game.Stage;
        if (stage != _stage)
        {
            // A run replaced by another ends before the new one starts.
            if (_stage is not null) OnRunEnded();
            _stage = stage;
            if (stage is not null) OnRunStarted(stage);
        }
        OnModUpdate();
    }

    protected virtual void OnModInitialize() { }
    protected virtual void OnGameReady() { }
    protected virtual void OnRunStarted(StageSo stage) { }
    protected virtual void OnRunEnded() { }
    protected virtual void OnModUpdate() { }
}
