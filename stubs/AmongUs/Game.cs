// Plain stand-in for the game Among Us: the game's own types that the plug-in patches or calls,
// each doing the plainest form of what the game does there. The game is not rebuilt. Patched
// methods are kept from inlining, as the game's IL2CPP wrappers are, so Harmony's patches hold.
using System;
using System.Runtime.CompilerServices;
using AmongUs.GameOptions;
using Hazel;
using InnerNet;
using TMPro;
using UnityEngine;

namespace AmongUs.GameOptions
{
    public enum RoleTypes
    {
        Crewmate,
        Impostor,
        Scientist,
        Engineer
    }
}

public enum GameOverReason
{
    CrewmatesByVote,
    ImpostorsByVote
}

public class AmongUsClient : InnerNetClient
{
    public static AmongUsClient Instance;

    /// <summary>
    /// The host's request to start: the game counts as started from here on.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        GameManager.Instance.GameHasStarted = true;
    }

    /// <summary>
    /// Caches the winning side's players for the end screen: the Impostors after an Impostor
    /// win, everyone else otherwise.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGameEnd(EndGameResult endGameResult)
    {
        bool impostorsWin = endGameResult.GameOverReason == GameOverReason.ImpostorsByVote;
        var winners = new Il2CppSystem.Collections.Generic.List<CachedPlayerData>();
        foreach (PlayerControl player in PlayerControl.AllPlayerControls)
        {
            if ((player.Data.Role.Role == RoleTypes.Impostor) == impostorsWin)
            {
                winners.Add(new CachedPlayerData(player.Data));
            }
        }
        EndGameResult.CachedWinners = winners;
    }
}

public class PlayerControl
{
    public static Il2CppSystem.Collections.Generic.List<PlayerControl> AllPlayerControls = new();
    public static PlayerControl LocalPlayer;

    public bool notRealPlayer;
    public NetworkedPlayerInfo Data;
    public byte PlayerId;
    public uint NetId;
    public int OwnerId;

    /// <summary>
    /// The game's own handler for the RPCs it knows.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRpc(byte callId, MessageReader reader)
    {
        Console.WriteLine($"[Game] Stock RPC handler took call {callId} on player {PlayerId}.");
    }
}

public class NetworkedPlayerInfo
{
    public byte PlayerId;
    public string PlayerName;
    public string ColorName;
    public uint NetId;
    public bool Disconnected;
    public RoleBehaviour Role;
}

public class RoleBehaviour
{
    public RoleTypes Role;
    public PlayerControl Player;

    public bool CanVent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Role == RoleTypes.Impostor || Role == RoleTypes.Engineer;
    }
}

public class RoleManager
{
    /// <summary>
    /// The roles themselves are given by the host program, so nothing is left to do here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectRoles()
    {
    }
}

public class GameData
{
    public static GameData Instance;

    public NetworkedPlayerInfo GetPlayerById(byte id)
    {
        foreach (PlayerControl player in PlayerControl.AllPlayerControls)
        {
            if (player.PlayerId == id)
            {
                return player.Data;
            }
        }
        return null;
    }
}

public class GameManager
{
    public static GameManager Instance;

    public bool GameHasStarted;
    /// <summary>
    /// The reason of the last end-game request, which the end screen is built from.
    /// </summary>
    public GameOverReason EndReason;

    public void RpcEndGame(GameOverReason endReason, bool showAd)
    {
        EndReason = endReason;
        AmongUsClient.Instance.IsGameOver = true;
        Console.WriteLine($"[Game] End of game requested: reason={endReason}, showAd={showAd}.");
    }
}

public class EndGameResult
{
    public static Il2CppSystem.Collections.Generic.List<CachedPlayerData> CachedWinners = new();

    public GameOverReason GameOverReason;
}

public class CachedPlayerData
{
    public string PlayerName;

    public CachedPlayerData(NetworkedPlayerInfo player)
    {
        PlayerName = player.PlayerName;
    }
}

public static class CurrentModRegistration
{
    public static string ModRegistrationGuidString;
}

public class ModManager
{
    public static ModManager Instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
    }

    public void ShowModStamp()
    {
        Console.WriteLine($"[Game] Mod stamp shown for registration {CurrentModRegistration.ModRegistrationGuidString}.");
    }
}

public class IntroCutscene
{
    public TextMeshPro TeamTitle = new();
    public TextMeshPro RoleText = new();
    public TextMeshPro RoleBlurbText = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginCrewmate()
    {
        TeamTitle.text = "Crewmate";
        TeamTitle.color = new Color(0.55f, 0.98f, 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowRole()
    {
        RoleTypes role = PlayerControl.LocalPlayer.Data.Role.Role;
        RoleText.text = role.ToString();
        RoleText.color = role == RoleTypes.Impostor ? new Color(1f, 0.1f, 0.1f, 1f) : TeamTitle.color;
        RoleBlurbText.text = role == RoleTypes.Impostor ? "Sabotage and eliminate the crew." : "Finish your tasks.";
        RoleBlurbText.color = new Color(1f, 1f, 1f, 1f);
    }
}

public class MeetingHud
{
    /// <summary>
    /// Closes the meeting; the exile that follows is the ExileController's.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VotingComplete(NetworkedPlayerInfo exiled, bool tie)
    {
    }
}

public class ExileController
{
    public class InitProperties
    {
        public NetworkedPlayerInfo networkedPlayer;
        public bool voteTie;
    }

    public InitProperties initData;
    public string completeString;
    public TextMeshPro Text = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Begin(InitProperties init)
    {
        initData = init;
        NetworkedPlayerInfo exiled = init.networkedPlayer;
        if (exiled == null)
        {
            completeString = init.voteTie ? "No one was ejected. (Tie)" : "No one was ejected. (Skipped)";
        }
        else
        {
            completeString = exiled.PlayerName
                + (exiled.Role.Role == RoleTypes.Impostor ? " was An Impostor." : " was not An Impostor.");
        }
        Text.text = completeString;
    }

    /// <summary>
    /// Ends the exile scene; the game then goes back to the table.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WrapUp()
    {
    }
}

public class LogicGameFlowNormal
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckEndCriteria()
    {
        Console.WriteLine("[Game] Stock end-of-game check ran.");
    }
}

public class GameStartManager
{
    public enum StartingStates
    {
        NotStarting,
        Countdown,
        Starting
    }

    public StartingStates startState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public class HudManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public class EndGameManager
{
    public TextMeshPro WinText = new();

    /// <summary>
    /// Titles the end screen by whether the local player is among the cached winners.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEverythingUp()
    {
        bool won = EndGameResult.CachedWinners.Exists(
            winner => winner.PlayerName == PlayerControl.LocalPlayer?.Data.PlayerName);
        WinText.text = won ? "Victory" : "Defeat";
        WinText.color = won ? new Color(0f, 0.55f, 1f, 1f) : new Color(1f, 0f, 0f, 1f);
    }
}
