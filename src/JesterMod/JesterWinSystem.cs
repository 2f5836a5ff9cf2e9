/*
 * Adds a Jester win to private online lobbies. The host notes when a non-tied vote selects the
 * stored Jester. At exile wrap-up it re-checks eligibility, broadcasts a custom victory message
 * and requests a game end. Custom RPC call 200 carries the assignment and victory messages, and
 * receivers accept them only from the lobby host in a private online session. Three static flags,
 * shared by all the patches, track the pending vote, the triggered victory and whether the Jester
 * result should be shown; while either of the first two is set, the host skips the game's end
 * checks. At game end the cached winners are replaced by the Jester alone, and the win title is
 * recoloured.
 */
using Hazel;
using HarmonyLib;
using InnerNet;
using UnityEngine;

namespace JesterMod
{
    internal static class JesterWinSystem
    {
        /// <summary>
        /// Sent as the first byte after the call id. The wire layout is message type byte, then
        /// player ID byte, then for AssignJester only one extra flag byte.
        /// </summary>
        private enum CustomRpcMessage : byte
        {
            AssignJester = 1,
            JesterVictory = 2
        }

        /// <summary>
        /// Broadcast sends this call id and the HandleRpc prefix intercepts it; any other call id
        /// passes through to the game's handler.
        /// </summary>
        private const byte CustomRpcCallId = 200;

        /// <summary>
        /// Set by OnVoteCompleted when a non-tied vote selects the stored Jester. Every path
        /// through OnExileWrapUp past the session check clears it again.
        /// </summary>
        private static bool jesterWasVotedOut;
        /// <summary>
        /// Allows one victory per game. The host sets it in OnExileWrapUp and clients set it on the
        /// victory message; the host rolls it back if its trigger throws.
        /// </summary>
        private static bool jesterVictoryTriggered;
        /// <summary>
        /// Drives the winner replacement and the win screen. It stays set after the game ends until
        /// ResetForNewGame or the host's failure rollback clears it.
        /// </summary>
        private static bool jesterVictoryActive;

        /// <summary>
        /// The checks run in a fixed order and the first failure decides the reason, so a tied vote
        /// reports a tie even when no Jester is stored. OnExileWrapUp matches two of these reason
        /// strings by exact text, so editing them changes its logging.
        /// </summary>
        internal static bool IsVictoryEligible(
            bool voteTie,
            byte? jesterId,
            byte? exiledPlayerId,
            bool matchingVoteWasRecorded,
            bool gameAlreadyEnded,
            bool victoryAlreadyTriggered,
            out string reason)
        {
            if (voteTie)
            {
                reason = "the vote was tied";
                return false;
            }
            if (!jesterId.HasValue)
            {
                reason = "no Jester player ID is stored";
                return false;
            }
            if (!exiledPlayerId.HasValue)
            {
                reason = "no player was exiled";
                return false;
            }
            // The vote flag must be set as well as the IDs matching, so an exile not seen by
            // OnVoteCompleted fails here.
            if (!matchingVoteWasRecorded)
            {
                reason = "the completed vote did not record a Jester exile";
                return false;
            }
            // For example, Jester 3 and exiled 5 fail here, while 3 and 3 go on to the game-state
            // checks.
            if (exiledPlayerId.Value != jesterId.Value)
            {
                reason = "the exiled player does not match the selected Jester";
                return false;
            }
            if (gameAlreadyEnded)
            {
                reason = "the game had already ended";
                return false;
            }
            if (victoryAlreadyTriggered)
            {
                reason = "a Jester victory was already triggered";
                return false;
            }

            reason = "all Jester exile victory eligibility checks passed";
            return true;
        }

        /// <summary>
        /// Returning false from this prefix stops the game's own RPC handling for that call.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControl), nameof(PlayerControl.HandleRpc))]
        private static class JesterCustomRpcPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                PlayerControl __instance,
                byte callId,
                MessageReader reader)
            {
                // Returning true lets every other call id reach the game's handler unchanged.
                if (callId != CustomRpcCallId)
                    return true;

                var amongUsClient = AmongUsClient.Instance;
                // Mirrors the send-side session check; in public or offline sessions, call 200 is
                // swallowed without being read.
                if (__instance == null ||
                    amongUsClient == null ||
                    amongUsClient.NetworkMode != NetworkModes.OnlineGame ||
                    amongUsClient.IsGamePublic)
                {
                    Plugin.PluginLogger?.LogWarning(
                        "[JESTER][RPC] Rejected custom message: sender unavailable or session is not a private online lobby.");
                    return false;
                }

                // Only RPCs on a PlayerControl owned by the host are accepted. Broadcast sends on
                // the host's local player, so genuine messages pass this check.
                int senderOwnerId = __instance.OwnerId;
                int lobbyHostId = amongUsClient.HostId;
                if (senderOwnerId != lobbyHostId)
                {
                    Plugin.PluginLogger?.LogWarning(
                        $"[JESTER][RPC] Rejected custom message from sender OwnerId={senderOwnerId}; " +
                        $"expected lobby HostId={lobbyHostId}.");
                    return false;
                }

                Plugin.PluginLogger?.LogInfo(
                    $"[JESTER][RPC] Sender validation passed: OwnerId={senderOwnerId} matches HostId={lobbyHostId}; " +
                    $"callId={callId}.");

                try
                {
                    // Both bytes are read before the type is checked, so a message shorter than
                    // two bytes throws and lands in the catch below.
                    var customMessage = (CustomRpcMessage)reader.ReadByte();
                    byte playerId = reader.ReadByte();
                    // Unknown types are rejected before any state changes.
                    if (customMessage != CustomRpcMessage.AssignJester &&
                        customMessage != CustomRpcMessage.JesterVictory)
                    {
                        Plugin.PluginLogger?.LogWarning(
                            $"[JESTER][RPC] Rejected unknown custom message type={(byte)customMessage}.");
                        return false;
                    }

                    switch (customMessage)
                    {
                        case CustomRpcMessage.AssignJester:
                            byte assignmentFlags = reader.ReadByte();
                            // The flag must be 0 or 1, where 1 allows venting; a flag of 2 is
                            // rejected and nothing is stored.
                            if (assignmentFlags > 1)
                            {
                                Plugin.PluginLogger?.LogWarning(
                                    $"[JESTER][RPC] Assignment rejected: invalid vent flag={assignmentFlags}.");
                                return false;
                            }
                            ReceiveJesterAssignment(playerId, assignmentFlags == 1);
                            break;
                        case CustomRpcMessage.JesterVictory:
                            ReceiveJesterVictory(playerId);
                            break;
                    }
                }
                catch (System.Exception ex)
                {
                    // Read failures are logged and swallowed, and the method still returns false,
                    // so the game never handles call 200 either.
                    Plugin.PluginLogger?.LogWarning(
                        $"[JESTER] Could not read custom message ({ex.GetType().Name}).");
                }

                // Call 200 is consumed here whether or not the message was accepted.
                return false;
            }
        }

        /// <summary>
        /// On the host, while a Jester exile is pending or a victory has been triggered, returning
        /// false skips the game's end criteria. Non-hosts, and runs without a client, always let
        /// the check run.
        /// </summary>
        [HarmonyPatch(typeof(LogicGameFlowNormal), nameof(LogicGameFlowNormal.CheckEndCriteria))]
        private static class PreserveJesterEndCheckPatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                var amongUsClient = AmongUsClient.Instance;
                return amongUsClient == null ||
                       !amongUsClient.AmHost ||
                       (!jesterWasVotedOut && !jesterVictoryTriggered);
            }
        }

        /// <summary>
        /// Also clears the venting permission but leaves the stored Jester ID untouched.
        /// </summary>
        internal static void ResetForNewGame()
        {
            jesterWasVotedOut = false;
            jesterVictoryTriggered = false;
            jesterVictoryActive = false;
            Plugin.JesterVentingAllowed = false;
        }

        /// <summary>
        /// Host-only in private online games. It records whether this vote selected the Jester, so
        /// that OnExileWrapUp can confirm it. The flag is overwritten on every vote.
        /// </summary>
        internal static void OnVoteCompleted(NetworkedPlayerInfo? exiled, bool tie)
        {
            var amongUsClient = AmongUsClient.Instance;
            if (amongUsClient == null ||
                amongUsClient.NetworkMode != NetworkModes.OnlineGame ||
                !amongUsClient.AmHost ||
                amongUsClient.IsGamePublic)
            {
                return;
            }

            // With no tie, exiled ID 4 and stored Jester 4, the flag is true. A tie, a null exile
            // or a null stored ID gives false.
            jesterWasVotedOut = !tie && exiled != null && Plugin.JesterPlayerId == exiled.PlayerId;
            if (jesterWasVotedOut)
            {
                Plugin.PluginLogger?.LogInfo(
                    $"[JESTER] Non-tied vote selected the Jester (ID={exiled.PlayerId}); " +
                    "waiting for the exile sequence to finish.");
            }
        }

        internal static void OnExileWrapUp(ExileController exileController)
        {
            var amongUsClient = AmongUsClient.Instance;
            if (amongUsClient == null ||
                amongUsClient.NetworkMode != NetworkModes.OnlineGame ||
                !amongUsClient.AmHost ||
                amongUsClient.IsGamePublic)
            {
                return;
            }

            // Missing exile data clears the pending flag so that it cannot satisfy a later check.
            if (exileController == null || exileController.initData == null)
            {
                jesterWasVotedOut = false;
                return;
            }

            var initData = exileController.initData;
            var exiled = initData.networkedPlayer;
            // A disconnected exiled player does not grant the win.
            if (exiled != null && exiled.Disconnected)
            {
                jesterWasVotedOut = false;
                Plugin.PluginLogger?.LogInfo(
                    $"[JESTER] Victory skipped: exiled PlayerId={exiled.PlayerId} was disconnected.");
                return;
            }

            // Null exile data becomes a null ID, which IsVictoryEligible rejects.
            byte? exiledPlayerId = exiled == null ? null : exiled.PlayerId;
            if (!IsVictoryEligible(
                    initData.voteTie,
                    Plugin.JesterPlayerId,
                    exiledPlayerId,
                    jesterWasVotedOut,
                    amongUsClient.IsGameOver,
                    jesterVictoryTriggered,
                    out string eligibilityReason))
            {
                // Any failed check clears the pending flag. Only the two reasons matched by exact
                // text here get their own log line; the others return silently.
                jesterWasVotedOut = false;
                if (eligibilityReason == "the game had already ended")
                {
                    Plugin.PluginLogger?.LogInfo(
                        "[JESTER] Victory skipped: the game had already ended before exile wrap-up.");
                }
                else if (eligibilityReason == "a Jester victory was already triggered")
                {
                    Plugin.PluginLogger?.LogInfo(
                        "[JESTER] Duplicate victory trigger ignored; this game already triggered the Jester result.");
                }
                return;
            }

            // The eligibility checks confirmed the stored ID has a value.
            byte assignedJesterId = Plugin.JesterPlayerId!.Value;
            string exiledName = exiled?.PlayerName ?? "<unknown>";
            Plugin.PluginLogger?.LogInfo(
                $"[JESTER] Victory detected: selected Jester ID={assignedJesterId}, name=\"{exiledName}\" " +
                "was exiled after a non-tied vote.");

            // The flags are set before broadcasting and ending the game, so the end-check prefix
            // and the winner patches see the victory when those calls run. The triggered flag also
            // blocks a second trigger in this game.
            jesterVictoryTriggered = true;
            jesterVictoryActive = true;
            jesterWasVotedOut = false;

            try
            {
                BroadcastVictory(assignedJesterId);
                // Whatever reason is passed, the OnGameEnd patches replace the winners.
                GameManager.Instance.RpcEndGame((GameOverReason)0, false);
                Plugin.PluginLogger?.LogInfo(
                    $"[JESTER] Victory end-game request sent for player ID={assignedJesterId}. " +
                    "The stock reason is only the transition trigger; custom winner handling is active.");
            }
            catch (System.Exception ex)
            {
                // On failure both victory flags are rolled back, and the pending vote flag stays
                // cleared.
                jesterVictoryTriggered = false;
                jesterVictoryActive = false;
                Plugin.PluginLogger?.LogError(
                    $"[JESTER] Victory trigger failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores the assignment with venting disabled.
        /// </summary>
        internal static void ReceiveJesterAssignment(byte playerId)
        {
            ReceiveJesterAssignment(playerId, false);
        }

        internal static void ReceiveJesterAssignment(byte playerId, bool canVent)
        {
            // Unknown or disconnected IDs are rejected, and the previous assignment stays in
            // place.
            var assignedPlayer = GameData.Instance?.GetPlayerById(playerId);
            if (assignedPlayer == null || assignedPlayer.Disconnected)
            {
                Plugin.PluginLogger?.LogWarning(
                    $"[JESTER][RPC] Assignment rejected: PlayerId={playerId} is not a connected player.");
                return;
            }

            // The reset must come before the vent permission is stored, because ResetForNewGame
            // sets venting to false. Each accepted assignment therefore starts with all three
            // flags cleared.
            ResetForNewGame();
            Plugin.JesterPlayerId = playerId;
            Plugin.JesterVentingAllowed = canVent;
            Plugin.PluginLogger?.LogInfo(
                $"[JESTER][RPC] Assignment received and stored: PlayerId={playerId}, JesterCanVent={canVent}.");
        }

        /// <summary>
        /// The ID must match the stored assignment, so a client that missed the assignment message
        /// ignores the victory.
        /// </summary>
        internal static void ReceiveJesterVictory(byte playerId)
        {
            if (Plugin.JesterPlayerId == null || Plugin.JesterPlayerId.Value != playerId)
            {
                Plugin.PluginLogger?.LogWarning(
                    $"[JESTER] Victory message rejected: ID={playerId} does not match the stored Jester assignment.");
                return;
            }
            if (jesterVictoryTriggered)
            {
                Plugin.PluginLogger?.LogInfo("[JESTER] Duplicate victory message ignored.");
                return;
            }

            // Only the flags are set; no game end is requested here.
            jesterVictoryTriggered = true;
            jesterVictoryActive = true;
            Plugin.PluginLogger?.LogInfo(
                $"[JESTER][RPC] Host victory result accepted for assigned PlayerId={playerId}.");
        }

        /// <summary>
        /// Host-only sender. A failure in Broadcast is logged as a warning and not rethrown,
        /// whereas BroadcastVictory lets its exception reach OnExileWrapUp's rollback.
        /// </summary>
        internal static void BroadcastAssignment(byte playerId, bool canVent = false)
        {
            var amongUsClient = AmongUsClient.Instance;
            if (amongUsClient == null ||
                amongUsClient.NetworkMode != NetworkModes.OnlineGame ||
                !amongUsClient.AmHost ||
                amongUsClient.IsGamePublic)
            {
                Plugin.PluginLogger?.LogWarning(
                    "[JESTER][RPC] Assignment send skipped: a private online lobby host is required.");
                return;
            }

            try
            {
                Plugin.PluginLogger?.LogInfo(
                    "[JESTER][RPC] Host attempting assignment broadcast: " +
                    $"callId={CustomRpcCallId}, message={(byte)CustomRpcMessage.AssignJester}, " +
                    $"PlayerId={playerId}, JesterCanVent={canVent}.");
                Broadcast(CustomRpcMessage.AssignJester, playerId, canVent);
            }
            catch (System.Exception ex)
            {
                Plugin.PluginLogger?.LogWarning(
                    $"[JESTER] Could not synchronize the assignment to other modded clients " +
                    $"({ex.GetType().Name}). Their Jester result may not be available.");
            }
        }

        /// <summary>
        /// Exceptions from Broadcast propagate to the caller.
        /// </summary>
        private static void BroadcastVictory(byte playerId)
        {
            Plugin.PluginLogger?.LogInfo(
                $"[JESTER][RPC] Host attempting victory broadcast for PlayerId={playerId}, " +
                $"callId={CustomRpcCallId}.");
            Broadcast(CustomRpcMessage.JesterVictory, playerId);
        }

        /// <summary>
        /// Writes the type, the player ID and, for assignments only, the vent flag as 0 or 1,
        /// matching the order the prefix reads. It sends reliably on the host's local player NetId,
        /// so the receiver's owner check passes.
        /// </summary>
        private static void Broadcast(CustomRpcMessage message, byte playerId, bool canVent = false)
        {
            var amongUsClient = AmongUsClient.Instance;
            var localPlayer = PlayerControl.LocalPlayer;
            // Throws instead of returning so that each caller's catch block handles the failure.
            if (amongUsClient == null || !amongUsClient.AmHost || localPlayer == null)
            {
                throw new System.InvalidOperationException(
                    "The host client or its local player was unavailable for the custom Jester message.");
            }

            var rpc = amongUsClient.StartRpcImmediately(
                localPlayer.NetId,
                CustomRpcCallId,
                SendOption.Reliable);
            rpc.Write((byte)message);
            rpc.Write(playerId);
            if (message == CustomRpcMessage.AssignJester)
            {
                rpc.Write((byte)(canVent ? 1 : 0));
            }
            amongUsClient.FinishRpcImmediately(rpc);
        }

        /// <summary>
        /// Replaces the static CachedWinners list with a single entry for the Jester. It returns
        /// false without changes when no Jester victory is active, the result or GameData is
        /// missing, or the player is not found. The result argument is only null-checked.
        /// </summary>
        private static bool TryApplySoleWinner(EndGameResult result, bool logSuccess)
        {
            if (!jesterVictoryActive ||
                Plugin.JesterPlayerId == null)
            {
                return false;
            }
            if (result == null || GameData.Instance == null)
            {
                Plugin.PluginLogger?.LogWarning(
                    "[JESTER] Could not replace cached winners: end-game result or GameData was unavailable.");
                return false;
            }

            byte jesterId = Plugin.JesterPlayerId.Value;
            var jesterPlayer = GameData.Instance.GetPlayerById(jesterId);
            if (jesterPlayer == null)
            {
                Plugin.PluginLogger?.LogWarning(
                    $"[JESTER] Could not replace cached winners: player ID={jesterId} was not found.");
                return false;
            }

            // Built as an Il2Cpp list to match the type of the game's CachedWinners field.
            var soleWinner = new Il2CppSystem.Collections.Generic.List<CachedPlayerData>();
            soleWinner.Add(new CachedPlayerData(jesterPlayer));
            EndGameResult.CachedWinners = soleWinner;

            if (logSuccess)
            {
                Plugin.PluginLogger?.LogInfo(
                    $"[JESTER] End-game result now has exactly one cached winner: " +
                    $"ID={jesterId}, name=\"{jesterPlayer.PlayerName}\".");
            }

            return true;
        }

        /// <summary>
        /// The prefix sets the list before OnGameEnd runs, and the postfix sets it again afterward.
        /// Only the postfix logs.
        /// </summary>
        [HarmonyPatch(typeof(AmongUsClient), nameof(AmongUsClient.OnGameEnd))]
        private static class JesterCachedWinnerPatch
        {
            [HarmonyPrefix]
            private static void Prefix(EndGameResult endGameResult)
            {
                TryApplySoleWinner(endGameResult, false);
            }

            [HarmonyPostfix]
            private static void Postfix(EndGameResult endGameResult)
            {
                TryApplySoleWinner(endGameResult, true);
            }
        }

        /// <summary>
        /// After the end screen is set up, overrides the title text and colour, but only while a
        /// Jester victory is active.
        /// </summary>
        [HarmonyPatch(typeof(EndGameManager), nameof(EndGameManager.SetEverythingUp))]
        private static class JesterWinnerScreenPatch
        {
            [HarmonyPostfix]
            private static void Postfix(EndGameManager __instance)
            {
                if (!jesterVictoryActive || __instance == null || __instance.WinText == null)
                {
                    return;
                }

                __instance.WinText.text = "JESTER WINS!";
                // RGBA components in the 0 to 1 range, giving purple at full opacity.
                __instance.WinText.color = new Color(0.68f, 0.32f, 0.95f, 1f);
                Plugin.PluginLogger?.LogInfo(
                    "[JESTER] Custom winner screen configured with the Jester as the sole cached winner and a purple title.");
            }
        }
    }
}
