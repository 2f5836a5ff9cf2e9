// Stand-in for the BepInEx loader and for the game around the plug-in: it creates the plug-in as
// the loader does, then plays a session from typed commands, one a line, calling the game's
// methods as the game would and printing what the game shows.
using System;
using System.Linq;
using AmongUs.GameOptions;
using Hazel;
using InnerNet;
using UnityEngine;

namespace GameHost
{
    public static class Program
    {
        public static void Main()
        {
            Start();
            var session = new Session();
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                session.Run(line);
            }
        }

        /// <summary>
        /// The loader's part (the plug-in's constructor, then Load), then the game's ModManager
        /// waking up.
        /// </summary>
        public static void Start()
        {
            // The plug-in is made with new and loaded directly here. The BepInEx loader instead
            // finds plug-in classes in the assemblies it loads and creates them by reflection.
            new JesterMod.Plugin().Load();
            new ModManager().Awake();
        }
    }

    public sealed class Session
    {
        private static readonly string[] ColorNames = { "Red", "Blue", "Green", "Pink", "Orange", "Yellow", "Black", "White" };
        private static int lastGameId;
        private readonly GameStartManager startManager = new();
        private readonly HudManager hudManager = new();

        public Session()
        {
            NewSession(NetworkModes.LocalGame, false);
        }

        public void Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "online" when words.Length == 2 && words[1] is "private" or "public":
                        NewSession(NetworkModes.OnlineGame, words[1] == "public");
                        break;
                    case "freeplay":
                        NewSession(NetworkModes.FreePlay, false);
                        break;
                    case "player" when words.Length >= 2:
                        AddPlayer(words[1], words.Skip(2).ToArray());
                        break;
                    case "press" when words.Length == 2 && Enum.TryParse(words[1], true, out KeyCode key):
                        Press(key);
                        break;
                    case "start":
                        StartGame();
                        break;
                    case "vent" when words.Length == 2:
                        if (Find(words[1]) is PlayerControl venter)
                        {
                            Console.WriteLine($"{venter.Data.PlayerName} {(venter.Data.Role.CanVent ? "may" : "may not")} vent.");
                        }
                        break;
                    case "vote" when words.Length == 2:
                        Vote(words[1]);
                        break;
                    case "rpc" when words.Length >= 3:
                        if (Find(words[1]) is PlayerControl sender)
                        {
                            sender.HandleRpc(byte.Parse(words[2]), new MessageReader(words.Skip(3).Select(byte.Parse).ToArray()));
                        }
                        break;
                    case "end":
                        EndGame();
                        break;
                    default:
                        Console.WriteLine($"Unknown command: {line}");
                        break;
                }
            }
            catch (Exception exception) when (exception is FormatException or OverflowException)
            {
                Console.WriteLine($"Not a byte in: {line}");
            }
        }

        private static void NewSession(NetworkModes mode, bool isPublic)
        {
            AmongUsClient.Instance = new AmongUsClient { NetworkMode = mode, IsGamePublic = isPublic, GameId = ++lastGameId };
            GameData.Instance = new GameData();
            GameManager.Instance = new GameManager();
            PlayerControl.AllPlayerControls.Clear();
            PlayerControl.LocalPlayer = null;
            EndGameResult.CachedWinners.Clear();
            Console.WriteLine($"New {(isPublic ? "public " : mode == NetworkModes.OnlineGame ? "private " : "")}{mode} session, GameId={lastGameId}.");
        }

        /// <summary>
        /// Ids follow the order of joining; the first player hosts, and is the local one unless
        /// another is marked local.
        /// </summary>
        private static void AddPlayer(string name, string[] options)
        {
            byte id = (byte)PlayerControl.AllPlayerControls.Count;
            // Net ids equal player ids here, which lets FinishRpcImmediately name a sender by its
            // player. In the game, InnerNet assigns net ids to spawned objects apart from player
            // ids.
            var player = new PlayerControl { PlayerId = id, NetId = id, OwnerId = id };
            var role = new RoleBehaviour { Role = RoleTypes.Crewmate, Player = player };
            player.Data = new NetworkedPlayerInfo { PlayerId = id, PlayerName = name, ColorName = ColorNames[id % ColorNames.Length], NetId = id, Role = role };
            bool local = id == 0;
            foreach (string option in options)
            {
                if (option == "local")
                {
                    local = true;
                }
                else if (option == "gone")
                {
                    player.Data.Disconnected = true;
                }
                else if (!Enum.TryParse(option, true, out role.Role))
                {
                    Console.WriteLine($"Unknown player option: {option}");
                    return;
                }
            }

            PlayerControl.AllPlayerControls.Add(player);
            if (local)
            {
                PlayerControl.LocalPlayer = player;
            }
            AmongUsClient client = AmongUsClient.Instance;
            client.AmHost = PlayerControl.LocalPlayer.OwnerId == client.HostId;
            Console.WriteLine($"{name} joined: id {id}, {role.Role}{(player.Data.Disconnected ? ", disconnected" : "")}.");
        }

        /// <summary>
        /// One frame with the key down.
        /// </summary>
        private void Press(KeyCode key)
        {
            // A simulated frame holds at most one pressed key and runs only these two updates. In
            // Unity, GetKeyDown can be true for several keys in one frame, and the engine updates
            // every active component.
            Input.KeyDownThisFrame = key;
            if (!GameManager.Instance.GameHasStarted)
            {
                startManager.Update();
            }
            hudManager.Update();
            Input.KeyDownThisFrame = KeyCode.None;
        }

        private static void StartGame()
        {
            if (PlayerControl.LocalPlayer == null)
            {
                Console.WriteLine("No player has joined.");
                return;
            }
            if (AmongUsClient.Instance.AmHost)
            {
                AmongUsClient.Instance.StartGame();
                new RoleManager().SelectRoles();
            }

            var intro = new IntroCutscene();
            intro.BeginCrewmate();
            intro.ShowRole();
            Show("Team", intro.TeamTitle);
            Show("Role", intro.RoleText);
            Show("Blurb", intro.RoleBlurbText);
        }

        private static void Vote(string choice)
        {
            NetworkedPlayerInfo? exiled = null;
            if (choice is not ("tie" or "skip"))
            {
                if (Find(choice) is not PlayerControl player)
                {
                    return;
                }
                exiled = player.Data;
            }

            bool tie = choice == "tie";
            new MeetingHud().VotingComplete(exiled, tie);
            var exile = new ExileController();
            exile.Begin(new ExileController.InitProperties { networkedPlayer = exiled, voteTie = tie });
            Console.WriteLine(exile.Text.text);
            exile.WrapUp();
            new LogicGameFlowNormal().CheckEndCriteria();
        }

        private static void EndGame()
        {
            AmongUsClient.Instance.OnGameEnd(new EndGameResult { GameOverReason = GameManager.Instance.EndReason });
            var screen = new EndGameManager();
            screen.SetEverythingUp();
            Console.WriteLine($"Winners: {string.Join(", ", EndGameResult.CachedWinners.Select(winner => winner.PlayerName))}");
            Show("Title", screen.WinText);
        }

        private static PlayerControl? Find(string name)
        {
            PlayerControl? player = PlayerControl.AllPlayerControls.Find(candidate => candidate.Data.PlayerName == name);
            if (player == null)
            {
                Console.WriteLine($"No player named {name}.");
            }
            return player;
        }

        private static void Show(string label, TMPro.TextMeshPro text)
        {
            Console.WriteLine($"{label}: {text.text} ({text.color})");
        }
    }
}
