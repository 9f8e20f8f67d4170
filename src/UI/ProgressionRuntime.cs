/*
 * Each frame, this registers the RPC handlers whenever ZRoutedRpc.instance changes to a new
 * object, and clears the synced rules when there is no ZNet. On the server it sends the rules 2 s
 * after registering and every 15 s after that, then runs the tidy, blur and creature ticks.
 */
using System;
using UnityEngine;

namespace GalbeBex.UI
{
    // Engine host for the progression RPCs. Registers them whenever a new routed RPC instance
    // appears; on the server the rules are re-sent every 15 seconds.
    public class ProgressionRuntime : MonoBehaviour
    {
        private ZRoutedRpc _registeredOn;
        private float _rulesTimer;

        private void Update()
        {
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registeredOn)
            {
                _registeredOn = ZRoutedRpc.instance;
                UI.ProgressionNet.Register(ZRoutedRpc.instance);
                UI.RaldavexItemMenu.Register(ZRoutedRpc.instance);
                // The first broadcast comes 2 s after registration.
                _rulesTimer = 2f;
            }

            if (ZNet.instance == null) { UI.ProgressionRules.ClearSynced(); return; }

            if (ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                _rulesTimer -= Time.unscaledDeltaTime;
                if (_rulesTimer <= 0f) { _rulesTimer = 15f; UI.ProgressionNet.BroadcastRules(); }
            }

            UI.ProgressionNet.Tidy();
            // Errors from the blur tick are swallowed so the creature ticks still run.
            try { UI.Backblur.Tick(); } catch { }

            try
            {
                UI.CreatureLevels.ServerTick();
                UI.CreatureLevels.OwnerTick();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Creatures: " + e.Message); }
        }
    }
}
