/*
 * Adds a hidden Jester to Among Us through Harmony patches, and it acts only in private online
 * games. After the game's own role selection, the host picks one connected plain Crewmate at
 * random, stores its ID and the vent setting on Plugin, and passes both to
 * JesterWinSystem.BroadcastAssignment. A StartGame prefix clears that stored state and the
 * per-game latches before each round. The exile, intro and CanVent patches all read the stored ID:
 * they rewrite the ejection text, log matches, relabel the local Jester's reveal and apply the
 * vent setting. A FreePlay dry run and a lobby probe, each started by a key press, exercise the
 * eligibility check and the broadcast path.
 */
namespace JesterMod;

using System;
using System.Collections.Generic;
using AmongUs.GameOptions;
using HarmonyLib;
using InnerNet;
using UnityEngine;

// Practice victory test, supported Crewmate reveal, and vent state.
// Private online hosts choose one connected ordinary Crewmate away from the table.
// Vent state is stored on that player but replicated to everyone in role metadata;
// it is not a public facing room or a visible "can vent" list.

[HarmonyPatch(typeof(RoleManager), nameof(RoleManager.SelectRoles))]
internal static class JesterAssignmentPatch
{
    /// <summary>
    /// Latch that lets the postfix act once per round. It is set before candidates are gathered and
    /// cleared only by ResetForNewRound, so a repeat SelectRoles call in the same round is ignored
    /// even if the first call found no candidate.
    /// </summary>
    private static bool assignmentBroadcastForCurrentGame;

    /// <summary>
    /// Called from the StartGame prefix. It clears the latch, the stored Jester ID and the vent
    /// flag, then resets the win-system state and the exile-message set, so no value from the
    /// previous round reaches the next.
    /// </summary>
    internal static void ResetForNewRound()
    {
        assignmentBroadcastForCurrentGame = false;
        Plugin.JesterPlayerId = null;
        Plugin.JesterVentingAllowed = false;
        JesterWinSystem.ResetForNewGame();
        JesterExileMessagePatch.ResetForNewGame();
    }

    /// <summary>
    /// As a postfix this runs after the game's own SelectRoles body, so the role check below reads
    /// roles as they stand after vanilla selection.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix()
    {
        // The hidden random assignment carries role metadata and the host's fixed vent
        // preference. Replacing Among Us role selection itself is deliberately avoided because it
        // would change impostor count, ability visibility, kill behavior, and mod compatibility.
        if (assignmentBroadcastForCurrentGame)
        {
            Plugin.PluginLogger?.LogInfo(
                "Jester assignment skipped: role selection already processed for this round."
            );
            return;
        }

        AmongUsClient amongUsClient = AmongUsClient.Instance;

        if (amongUsClient == null)
        {
            Plugin.PluginLogger?.LogWarning(
                "Jester assignment skipped: AmongUsClient.Instance was unavailable."
            );
            return;
        }

        // Each gate returns before the latch is set, so a rejected call leaves the round open for
        // a later call that passes every gate.
        if (amongUsClient.NetworkMode != NetworkModes.OnlineGame)
        {
            Plugin.PluginLogger?.LogInfo(
                $"Jester assignment skipped: session mode is {amongUsClient.NetworkMode}, not OnlineGame."
            );
            return;
        }

        if (!amongUsClient.AmHost)
        {
            Plugin.PluginLogger?.LogInfo(
                "Jester assignment skipped: this client is not the host."
            );
            return;
        }

        if (amongUsClient.IsGamePublic)
        {
            Plugin.PluginLogger?.LogInfo(
                "Jester assignment skipped: the online lobby is public."
            );
            return;
        }

        // The latch is set here, ahead of the candidate search, so a round where nobody qualifies
        // is not retried.
        assignmentBroadcastForCurrentGame = true;

        // Only players whose role is exactly the plain Crewmate type qualify. For example, 10
        // connected players with 2 impostors and 1 engineer leave 7 candidates.
        var vanillaCrewmates = new List<PlayerControl>();
        foreach (PlayerControl player in PlayerControl.AllPlayerControls)
        {
            if (
                player == null
                || player.notRealPlayer
                || player.Data == null
                || player.Data.Disconnected
                || player.Data.Role == null
                // Excludes impostors and role-specialized crewmates. The role is not changed:
                // the chosen crewmate remains an ordinary Crewmate role.
                || player.Data.Role.Role != RoleTypes.Crewmate
            )
            {
                continue;
            }

            vanillaCrewmates.Add(player);
        }

        // With no candidate, the ID is cleared explicitly and no broadcast is sent, so every later
        // patch finds no Jester and returns early.
        if (vanillaCrewmates.Count == 0)
        {
            Plugin.JesterPlayerId = null;

            Plugin.PluginLogger?.LogWarning(
                "Jester assignment skipped: no connected base-Crewmate players were available."
            );
            return;
        }

        // Unity's integer Range excludes its upper bound, so the index falls in 0..Count-1. With 7
        // candidates it is 0 through 6.
        int selectedIndex = UnityEngine.Random.Range(
            0,
            vanillaCrewmates.Count
        );

        PlayerControl selectedPlayer =
            vanillaCrewmates[selectedIndex];

        // Store the selected player's private fixed vent value. The host decides it once and
        // the role-metadata packets carry it to everyone connected.
        Plugin.JesterPlayerId = selectedPlayer.PlayerId;
        // A missing config entry reads as false, so venting stays off unless the setting exists
        // and is true.
        Plugin.JesterVentingAllowed = Plugin.JesterCanVent?.Value ?? false;

        Plugin.PluginLogger?.LogInfo(
            $"Assigned Jester metadata in a private online lobby to base-Crewmate player " +
            $"ID={selectedPlayer.PlayerId}, name=\"{selectedPlayer.Data.PlayerName}\". " +
            $"JesterCanVent={Plugin.JesterVentingAllowed}. The game's actual role was not changed."
        );

        // The local fields are already filled before this call, so the host's own patches see the
        // assignment whatever the broadcast does.
        JesterWinSystem.BroadcastAssignment(
            selectedPlayer.PlayerId,
            Plugin.JesterVentingAllowed
        );
    }
}

// Resets the round's assignment latch and role metadata before a new game starts.
[HarmonyPatch(typeof(AmongUsClient), nameof(AmongUsClient.StartGame))]
internal static class JesterRoundResetPatch
{
    /// <summary>
    /// As a prefix this runs before the game's StartGame body, so stale state is cleared before any
    /// new-round code runs.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix()
    {
        JesterAssignmentPatch.ResetForNewRound();
        Plugin.PluginLogger?.LogInfo("[JESTER] Role and victory state reset for a new round.");
    }
}

// Hands the finished exile to the win system, then logs whether the exiled player
// was the stored Jester.
[HarmonyPatch(typeof(ExileController), nameof(ExileController.WrapUp))]
internal static class JesterExileDetectionPatch
{
    [HarmonyPostfix]
    private static void Postfix(ExileController __instance)
    {
        // The win system receives the instance before the null check below, so it is called even
        // with a null controller. Everything after this line only logs.
        JesterWinSystem.OnExileWrapUp(__instance);

        if (__instance == null)
        {
            Plugin.PluginLogger?.LogWarning(
                "Jester exile detection skipped: ExileController instance was null."
            );
            return;
        }

        NetworkedPlayerInfo exiledPlayer;
        // Only the read of the exile data is guarded. A throw here skips the log line, but the
        // win-system call above has already run.
        try
        {
            // Do not compare __instance.initData.voteTie here: the vanilla property can
            // throw when exileCoroutine has already been cleared (its normal finally path).
            exiledPlayer = __instance.initData.networkedPlayer;
        }
        catch (Exception exception)
        {
            Plugin.PluginLogger?.LogWarning(
                $"Jester exile detection skipped: exile data was unavailable ({exception.GetType().Name})."
            );
            return;
        }

        if (exiledPlayer == null)
        {
            Plugin.PluginLogger?.LogInfo(
                "Jester exile detection skipped: exile data did not contain a player."
            );
            return;
        }

        byte exiledId = exiledPlayer.PlayerId;
        string exiledName = exiledPlayer.PlayerName ?? "<unknown>";

        // A missing ID (for example when the assignment gates rejected the round or no candidate
        // qualified) is reported as match=unknown rather than false.
        if (Plugin.JesterPlayerId == null)
        {
            Plugin.PluginLogger?.LogInfo(
                $"Exile completed: player ID={exiledId}, name=\"{exiledName}\"; " +
                $"Jester match=unknown. Detection skipped because no Jester player ID is stored."
            );
            return;
        }

        byte jesterId = Plugin.JesterPlayerId.Value;
        // Plain byte comparison: an exiled ID of 3 against a Jester ID of 3 logs true.
        bool matchesJester = exiledId == jesterId;

        Plugin.PluginLogger?.LogInfo(
            $"Exile completed: player ID={exiledId}, name=\"{exiledName}\"; " +
            $"matches selected Jester={matchesJester} (Jester ID={jesterId})."
        );
    }
}

// Replaces the exile text when a non-tied vote in a private online game ejects the
// stored Jester, once per player per game.
[HarmonyPatch(
    typeof(ExileController),
    nameof(ExileController.Begin),
    new System.Type[] { typeof(ExileController.InitProperties) }
)]
internal static class JesterExileMessagePatch
{
    // Player IDs whose exile text was already replaced this game. A repeat Begin for the same
    // player does not rewrite or log again until ResetForNewRound clears the set.
    private static readonly HashSet<byte> ChangedExileMessages = new();

    internal static void ResetForNewGame()
    {
        ChangedExileMessages.Clear();
    }

    // __0 is the InitProperties argument of the Begin overload named in the attribute. Being a
    // postfix, this overwrites text the game has just prepared.
    [HarmonyPostfix]
    private static void Postfix(
        ExileController __instance,
        ExileController.InitProperties __0
    )
    {
        var client = AmongUsClient.Instance;

        // There is no host check here, so any client in a private online game whose Plugin holds
        // the Jester ID shows the replacement line.
        if (client == null || client.NetworkMode != NetworkModes.OnlineGame || client.IsGamePublic)
        {
            return;
        }

        // Tied votes keep the vanilla text even if the data names the Jester.
        if (__instance == null || __0 == null || __0.voteTie)
        {
            return;
        }

        NetworkedPlayerInfo exiledPlayer = __0.networkedPlayer;

        if (
            exiledPlayer == null
            || Plugin.JesterPlayerId == null
            || exiledPlayer.PlayerId != Plugin.JesterPlayerId.Value
            || ChangedExileMessages.Contains(Plugin.JesterPlayerId.Value)
        )
        {
            return;
        }

        string playerName = exiledPlayer.PlayerName ?? "<unknown>";
        string message = playerName + " was the Jester.";

        try
        {
            // Both the controller's completeString and its Text label are set. When Text is null,
            // only completeString changes.
            __instance.completeString = message;

            if (__instance.Text != null)
            {
                __instance.Text.text = message;
            }

            // The ID is marked only after the assignments succeed. An exception leaves it
            // unmarked, so a later Begin for that player may try again.
            ChangedExileMessages.Add(Plugin.JesterPlayerId.Value);

            Plugin.PluginLogger?.LogInfo(
                $"[JESTER] Local exile message set for player ID={Plugin.JesterPlayerId.Value}: \"{message}\"."
            );
        }
        catch (Exception exception)
        {
            Plugin.PluginLogger?.LogWarning(
                $"[JESTER] Could not update host exile text ({exception.GetType().Name}: {exception.Message})."
            );
        }
    }
}

// Diagnostic: one manual, one-shot metadata-only RPC from the current host. It
// remains fully idle unless its keyboard shortcut is pressed.
[HarmonyPatch(typeof(GameStartManager), nameof(GameStartManager.Update))]
internal static class JesterLobbyRpcProbePatch
{
    /// <summary>
    /// Records which GameId the probe latch belongs to. Starting at int.MinValue makes the first
    /// accepted press adopt the current GameId and clear the latch.
    /// </summary>
    private static int lastLobbyGameId = int.MinValue;
    private static bool probeSentForLobby;

    [HarmonyPostfix]
    private static void Postfix(GameStartManager __instance)
    {
        // Unity calls Update every frame. Unless both config entries exist and the shortcut is
        // pressed in that frame, this returns at once.
        if (
            Plugin.LobbyRpcProbeEnabled?.Value != true
            || Plugin.LobbyRpcProbeShortcut?.Value.IsDown() != true
        )
        {
            return;
        }

        AmongUsClient amongUsClient = AmongUsClient.Instance;

        if (amongUsClient == null)
        {
            Plugin.PluginLogger?.LogWarning(
                "[LOBBY RPC TEST] Refused: AmongUsClient.Instance is unavailable."
            );
            return;
        }

        if (
            amongUsClient.NetworkMode != NetworkModes.OnlineGame
            || !amongUsClient.AmHost
            || amongUsClient.IsGamePublic
        )
        {
            Plugin.PluginLogger?.LogWarning(
                "[LOBBY RPC TEST] Refused: test requires the local host in a private online lobby."
            );
            return;
        }

        // Refuses during the start countdown or while a game runs, so the probe fires only from an
        // idle lobby.
        if (
            __instance == null
            || __instance.startState != GameStartManager.StartingStates.NotStarting
            || GameManager.Instance != null && GameManager.Instance.GameHasStarted
        )
        {
            Plugin.PluginLogger?.LogWarning(
                "[LOBBY RPC TEST] Refused: the lobby is starting or a game is already active."
            );
            return;
        }

        int gameId = amongUsClient.GameId;

        // A different GameId, as when the host moves to another lobby, re-arms the probe.
        if (lastLobbyGameId != gameId)
        {
            lastLobbyGameId = gameId;
            probeSentForLobby = false;
        }

        if (probeSentForLobby)
        {
            Plugin.PluginLogger?.LogInfo(
                $"[LOBBY RPC TEST] Ignored: a probe was already sent in lobby GameId={gameId}."
            );
            return;
        }

        PlayerControl localPlayer = PlayerControl.LocalPlayer;

        if (localPlayer == null)
        {
            Plugin.PluginLogger?.LogWarning(
                "[LOBBY RPC TEST] Refused: the host's local player is unavailable."
            );
            return;
        }

        // Prefers the host's own player and otherwise keeps the first connected real player.
        // Example: players 0, 1 and 2 with local player 2. Selected becomes 0, stays 0 at player
        // 1, becomes 2, and the loop breaks.
        PlayerControl? selected = null;

        foreach (PlayerControl player in PlayerControl.AllPlayerControls)
        {
            if (
                player == null
                || player.notRealPlayer
                || player.Data == null
                || player.Data.Disconnected
            )
            {
                continue;
            }

            if (
                selected == null
                || player.PlayerId == localPlayer.PlayerId
            )
            {
                selected = player;
            }

            if (player.PlayerId == localPlayer.PlayerId)
            {
                break;
            }
        }

        if (selected == null)
        {
            Plugin.PluginLogger?.LogWarning(
                "[LOBBY RPC TEST] Refused: no connected real player was available to identify."
            );
            return;
        }

        // The latch is set before sending, so an exception inside BroadcastAssignment still uses
        // up this lobby's one probe.
        probeSentForLobby = true;

        Plugin.PluginLogger?.LogInfo(
            $"[LOBBY RPC TEST] Starting one-shot probe in GameId={gameId}: " +
            $"sending connected player ID={selected.PlayerId}, name=\"{selected.Data.PlayerName}\". " +
            $"No match will be started and no Among Us role will be changed."
        );

        // The vent flag is sent as false, so the probe carries only an ID.
        JesterWinSystem.BroadcastAssignment(
            selected.PlayerId,
            false
        );
    }
}

/// <summary>
/// Offline dry run of JesterWinSystem.IsVictoryEligible. It feeds seven hand-built cases, compares
/// each verdict with the expected one, and logs the tally without touching the stored Jester
/// fields.
/// </summary>
internal static class JesterPracticeTest
{
    /// <summary>
    /// Re-entry guard held while RunEligibilityChecks runs. It is cleared in finally, so a throw
    /// cannot leave it stuck.
    /// </summary>
    private static bool isRunning;

    /// <summary>
    /// Gates run in order: config enabled and shortcut pressed, client present, FreePlay mode, game
    /// not over, local player present. Only then do the checks run, using the local player's ID as
    /// the simulated Jester.
    /// </summary>
    internal static void TryRunIfRequested()
    {
        if (isRunning)
        {
            return;
        }

        if (
            Plugin.PracticeTestEnabled?.Value != true
            || Plugin.PracticeTestShortcut?.Value.IsDown() != true
        )
        {
            return;
        }

        Plugin.PluginLogger?.LogInfo(
            "[SIMULATION ONLY] Practice Jester victory logic test requested. Checking safety gates."
        );

        AmongUsClient amongUsClient = AmongUsClient.Instance;

        if (amongUsClient == null)
        {
            Plugin.PluginLogger?.LogWarning(
                "[SIMULATION ONLY] Test failed safely: AmongUsClient.Instance is unavailable; no game action was taken."
            );
            return;
        }

        Plugin.PluginLogger?.LogInfo(
            "[SIMULATION ONLY] Safety check PASS: AmongUsClient.Instance is available."
        );

        if (amongUsClient.NetworkMode != NetworkModes.FreePlay)
        {
            Plugin.PluginLogger?.LogWarning(
                $"[SIMULATION ONLY] Test refused: session mode is {amongUsClient.NetworkMode}, not FreePlay. " +
                $"No game action was taken."
            );
            return;
        }

        Plugin.PluginLogger?.LogInfo(
            "[SIMULATION ONLY] Safety check PASS: session is FreePlay; online sessions are excluded."
        );

        if (amongUsClient.IsGameOver)
        {
            Plugin.PluginLogger?.LogWarning(
                "[SIMULATION ONLY] Test refused: the current FreePlay session is already over. No game action was taken."
            );
            return;
        }

        Plugin.PluginLogger?.LogInfo(
            "[SIMULATION ONLY] Safety check PASS: current game is not over."
        );

        PlayerControl localPlayer = PlayerControl.LocalPlayer;

        if (localPlayer == null)
        {
            Plugin.PluginLogger?.LogWarning(
                "[SIMULATION ONLY] Test failed safely: local player is unavailable; no game action was taken."
            );
            return;
        }

        Plugin.PluginLogger?.LogInfo(
            "[SIMULATION ONLY] Safety check PASS: local player is available for a simulated ID."
        );

        RunEligibilityChecks(localPlayer.PlayerId);
    }

    private static void RunEligibilityChecks(byte simulatedJesterId)
    {
        isRunning = true;

        try
        {
            // Picks an ID that differs from the simulated one, wrapping at the top: 7 gives 8 and
            // 255 gives 0. This keeps the other-player case from ever comparing equal.
            byte otherPlayerId = simulatedJesterId == byte.MaxValue
                ? (byte)0
                : (byte)(simulatedJesterId + 1);

            Plugin.PluginLogger?.LogInfo(
                $"[SIMULATION ONLY] Starting dry run with simulated Jester ID={simulatedJesterId}. " +
                $"The stored game Jester ID will not be changed."
            );

            int passed = 0;
            // Must equal the number of Check calls below. Otherwise allPassed is wrong even when
            // every case matches.
            int total = 7;

            // The first case is the all-eligible baseline. Each later case changes one input from
            // it, so a FAIL points at the single condition that case varies.
            passed += Check(
                "matching Jester exile after a non-tied vote",
                expectedAllowed: true,
                tie: false,
                jesterId: simulatedJesterId,
                exiledId: simulatedJesterId,
                matchingVote: true,
                gameAlreadyEnded: false,
                victoryAlreadyTriggered: false
            );

            passed += Check(
                "tied vote is rejected",
                expectedAllowed: false,
                tie: true,
                jesterId: simulatedJesterId,
                exiledId: simulatedJesterId,
                matchingVote: true,
                gameAlreadyEnded: false,
                victoryAlreadyTriggered: false
            );

            passed += Check(
                "another player's exile is rejected",
                expectedAllowed: false,
                tie: false,
                jesterId: simulatedJesterId,
                exiledId: otherPlayerId,
                matchingVote: true,
                gameAlreadyEnded: false,
                victoryAlreadyTriggered: false
            );

            passed += Check(
                "missing Jester ID is rejected",
                expectedAllowed: false,
                tie: false,
                jesterId: null,
                exiledId: simulatedJesterId,
                matchingVote: true,
                gameAlreadyEnded: false,
                victoryAlreadyTriggered: false
            );

            passed += Check(
                "already-ended game is rejected",
                expectedAllowed: false,
                tie: false,
                jesterId: simulatedJesterId,
                exiledId: simulatedJesterId,
                matchingVote: true,
                gameAlreadyEnded: true,
                victoryAlreadyTriggered: false
            );

            passed += Check(
                "duplicate victory is rejected",
                expectedAllowed: false,
                tie: false,
                jesterId: simulatedJesterId,
                exiledId: simulatedJesterId,
                matchingVote: true,
                gameAlreadyEnded: false,
                victoryAlreadyTriggered: true
            );

            passed += Check(
                "exile without a matching completed vote is rejected",
                expectedAllowed: false,
                tie: false,
                jesterId: simulatedJesterId,
                exiledId: simulatedJesterId,
                matchingVote: false,
                gameAlreadyEnded: false,
                victoryAlreadyTriggered: false
            );

            bool allPassed = passed == total;

            Plugin.PluginLogger?.LogInfo(
                $"[SIMULATION ONLY] Dry run {(allPassed ? "PASSED" : "FAILED")}: " +
                $"{passed}/{total} eligibility checks passed. No RPC was sent, " +
                $"RpcEndGame was not called, no winner data was changed, and no actual victory occurred."
            );
        }
        catch (Exception exception)
        {
            Plugin.PluginLogger?.LogError(
                $"[SIMULATION ONLY] Dry run failed safely ({exception.GetType().Name}: {exception.Message}). " +
                $"No RPC or game-end request was made by the test."
            );
        }
        finally
        {
            isRunning = false;
        }
    }

    /// <summary>
    /// Calls the real eligibility function and returns 1 when its verdict equals expectedAllowed
    /// and 0 otherwise, so the caller can sum results. The out reason only goes into the log.
    /// </summary>
    private static int Check(
        string label,
        bool expectedAllowed,
        bool tie,
        byte? jesterId,
        byte exiledId,
        bool matchingVote,
        bool gameAlreadyEnded,
        bool victoryAlreadyTriggered
    )
    {
        bool allowed = JesterWinSystem.IsVictoryEligible(
            tie,
            jesterId,
            exiledId,
            matchingVote,
            gameAlreadyEnded,
            victoryAlreadyTriggered,
            out string reason
        );

        bool matchedExpectation = allowed == expectedAllowed;

        Plugin.PluginLogger?.LogInfo(
            $"[SIMULATION ONLY] Validation {(matchedExpectation ? "PASS" : "FAIL")}: {label}; " +
            $"eligible={allowed}, expected={expectedAllowed}, reason=\"{reason}\"."
        );

        return matchedExpectation ? 1 : 0;
    }
}

// Among Us calls IntroCutscene.BeginCrewmate before ShowRole. The classification
// text below therefore appears before the selected player's specific replacement
// there. The tint is a local-only presentation detail for that one private intro.
[HarmonyPatch(typeof(IntroCutscene), nameof(IntroCutscene.BeginCrewmate))]
internal static class JesterNeutralRevealPatch
{
    [HarmonyPostfix]
    private static void Postfix(IntroCutscene __instance)
    {
        // Clients other than the local Jester keep the vanilla title, as does a missing TeamTitle.
        if (!IsLocalJester() || __instance == null || __instance.TeamTitle == null)
        {
            return;
        }

        __instance.TeamTitle.text = "NEUTRAL";
        // Unity Color takes 0..1 float components; alpha 1 is fully opaque.
        __instance.TeamTitle.color = new Color(0.58f, 0.58f, 0.58f, 1f);

        Plugin.PluginLogger?.LogInfo(
            "[JESTER] Neutral category reveal configured for the selected player's client."
        );
    }

    /// <summary>
    /// True only in a private online game where the local player's ID equals the stored Jester ID.
    /// A null ID fails the pattern match, so no client counts as the Jester before assignment.
    /// </summary>
    internal static bool IsLocalJester()
    {
        AmongUsClient client = AmongUsClient.Instance;
        PlayerControl localPlayer = PlayerControl.LocalPlayer;

        return client != null
            && client.NetworkMode == NetworkModes.OnlineGame
            && !client.IsGamePublic
            && localPlayer != null
            && Plugin.JesterPlayerId is byte jesterId
            && localPlayer.PlayerId == jesterId;
    }
}

// ShowRole runs after BeginCrewmate; this replaces the role card text for the local Jester.
[HarmonyPatch(typeof(IntroCutscene), nameof(IntroCutscene.ShowRole))]
internal static class JesterRoleRevealPatch
{
    [HarmonyPostfix]
    private static void Postfix(IntroCutscene __instance)
    {
        if (
            !JesterNeutralRevealPatch.IsLocalJester()
            || __instance == null
        )
        {
            return;
        }

        // Each label is checked separately, so a missing one does not stop the other from
        // changing.
        if (__instance.RoleText != null)
        {
            __instance.RoleText.text = "JESTER";
            __instance.RoleText.color = new Color(0.68f, 0.32f, 0.95f, 1f);
        }

        if (__instance.RoleBlurbText != null)
        {
            __instance.RoleBlurbText.text = "Get voted out to win!";
        }

        Plugin.PluginLogger?.LogInfo(
            "[JESTER] Purple Jester role reveal configured with the voted-out-to-win description."
        );
    }
}

// Overrides vent permission for the stored Jester player only, using the host's
// replicated setting. Other players' role permissions are left unchanged.
[HarmonyPatch(typeof(RoleBehaviour), nameof(RoleBehaviour.CanVent), MethodType.Getter)]
internal static class JesterVentPermissionPatch
{
    [HarmonyPostfix]
    private static void Postfix(RoleBehaviour __instance, ref bool __result)
    {
        // Only the role instance whose player ID matches the stored Jester ID gets its result
        // changed. With no stored ID, the pattern match fails and every player keeps the vanilla
        // result.
        if (
            __instance == null
            || __instance.Player == null
            || Plugin.JesterPlayerId is not byte jesterId
            || __instance.Player.PlayerId != jesterId
        )
        {
            return;
        }

        // For the Jester this overrides the vanilla result both ways: true lets an ordinary
        // Crewmate vent, false denies it.
        __result = Plugin.JesterVentingAllowed;
    }
}
