/*
 * Sets up a BepInEx IL2CPP plugin and hooks it into the game with Harmony postfix patches. Load
 * stores the logger, writes the mod registration GUID, binds config entries for the Jester role
 * and its test hotkeys, and only then applies every patch in the assembly. After that, the patched
 * game methods call back into the mod. ModManager.Awake shows the mod stamp, HudManager.Update
 * checks the practice-test hotkey each frame, and MeetingHud.VotingComplete passes the vote result
 * to JesterWinSystem. The static properties on Plugin are shared state that the other classes
 * read.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JesterMod
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Used as the BepInEx plugin ID and also as the Harmony instance ID, so changing it
        /// changes both.
        /// </summary>
        private const string PluginGuid = "com.jestermod.plugin";
        private const string PluginName = "Jester Mod";
        private const string PluginVersion = "0.2.0";

        /// <summary>
        /// Declared null! and assigned as the first step of Load; the patch classes still reach it
        /// through ?. so they never throw if it is unset.
        /// </summary>
        internal static ManualLogSource PluginLogger { get; private set; } = null!;
        /// <summary>
        /// A null value means no Jester player ID is held; the setter is internal, so other classes
        /// in the mod can change it.
        /// </summary>
        internal static byte? JesterPlayerId { get; set; }
        internal static ConfigEntry<bool> PracticeTestEnabled { get; private set; } = null!;
        internal static ConfigEntry<KeyboardShortcut> PracticeTestShortcut { get; private set; } = null!;
        internal static ConfigEntry<bool> LobbyRpcProbeEnabled { get; private set; } = null!;
        internal static ConfigEntry<KeyboardShortcut> LobbyRpcProbeShortcut { get; private set; } = null!;
        internal static ConfigEntry<bool> JesterCanVent { get; private set; } = null!;
        /// <summary>
        /// A runtime flag kept separate from the JesterCanVent config entry; Load sets it to false
        /// instead of copying the configured value.
        /// </summary>
        internal static bool JesterVentingAllowed { get; set; }
        private const string ModRegistrationGuid = "75cdfc2c-1367-4b16-a36d-b53f8637a3f5";

        public override void Load()
        {
            PluginLogger = Log;
            // Written before any patch is applied, so the registration GUID is already in place
            // when the patched game code runs.
            CurrentModRegistration.ModRegistrationGuidString = ModRegistrationGuid;
            Log.LogInfo($"Among Us mod registration GUID configured: {ModRegistrationGuid}.");
            // Config.Bind returns the value already saved in the config file when the key exists;
            // the default shown here is used only when the key is missing. Both test toggles
            // default to false.
            PracticeTestEnabled = Config.Bind(
                "Testing",
                "EnablePracticeVictoryTest",
                false,
                "Enables the local-only Jester victory logic test. Keep disabled during normal play.");
            PracticeTestShortcut = Config.Bind(
                "Testing",
                "RunPracticeVictoryTest",
                new KeyboardShortcut(KeyCode.F8),
                "Key used to run the simulated Jester exile test in FreePlay.");
            LobbyRpcProbeEnabled = Config.Bind(
                "Testing",
                "EnablePrivateLobbyRpcProbe",
                false,
                "Enables a one-shot Jester ID RPC probe in a private online lobby. This does not start a game.");
            LobbyRpcProbeShortcut = Config.Bind(
                "Testing",
                "SendPrivateLobbyRpcProbe",
                new KeyboardShortcut(KeyCode.F9),
                "Key used by the host to send one connected player's ID to modded clients in the current private lobby.");
            JesterCanVent = Config.Bind(
                "Jester",
                "JesterCanVent",
                false,
                "Whether the selected Jester may use vents. The host's value is sent with the assignment to modded clients.");
            JesterVentingAllowed = false;
            Log.LogInfo($"JesterCanVent loaded: {JesterCanVent.Value} (default false).");

            // PatchAll scans this assembly for HarmonyPatch classes. It runs last so the logger
            // and all config entries are set before any patched method can call into them.
            Harmony harmony = new(PluginGuid);
            harmony.PatchAll();
            Log.LogInfo("Jester Mod plugin loaded successfully.");
        }
    }

    [HarmonyPatch(typeof(ModManager), nameof(ModManager.Awake))]
    internal static class JesterModStampPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Exceptions from ShowModStamp are caught and logged as a warning, so they never reach
            // ModManager.Awake.
            try
            {
                ModManager? modManager = ModManager.Instance;
                if (modManager != null)
                {
                    modManager.ShowModStamp();
                    Plugin.PluginLogger?.LogInfo("Among Us gameplay mod stamp shown.");
                }
                else
                {
                    Plugin.PluginLogger?.LogWarning("Mod stamp skipped: ModManager.Instance was unavailable after Awake.");
                }
            }
            catch (System.Exception exception)
            {
                Plugin.PluginLogger?.LogWarning($"Mod stamp could not be shown ({exception.GetType().Name}: {exception.Message}).");
            }
        }
    }

    /// <summary>
    /// Runs after every HUD update; TryRunIfRequested does its own checks for whether a run was
    /// asked for.
    /// </summary>
    [HarmonyPatch(typeof(HudManager), nameof(HudManager.Update))]
    internal static class JesterPracticeTestHotkeyPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            JesterPracticeTest.TryRunIfRequested();
        }
    }

    [HarmonyPatch(typeof(MeetingHud), nameof(MeetingHud.VotingComplete))]
    internal static class MeetingHudVotingCompletePatch
    {
        [HarmonyPostfix]
        private static void Postfix(NetworkedPlayerInfo? exiled, bool tie)
        {
            // The win system receives the result before it is logged.
            JesterWinSystem.OnVoteCompleted(exiled, tie);

            if (exiled == null)
                Plugin.PluginLogger?.LogInfo($"Meeting voting completed: tie={tie}; no player was exiled.");
            else
                Plugin.PluginLogger?.LogInfo($"Meeting voting completed: tie={tie}; exiled player ID={exiled.PlayerId}, name=\"{exiled.PlayerName}\", color={exiled.ColorName}, net ID={exiled.NetId}.");
        }
    }
}
