/*
 * Drives a simulated game through the Game helper's text commands and asserts on the console
 * output it captures, covering when the Jester is assigned, which custom messages get through, and
 * when victory or exile text changes. Each test builds its own Game and runs sessions as lists of
 * commands. Plugin.JesterPlayerId is static state that several tests check directly after a run.
 */
using System;
using UnityEngine;
using Xunit;

namespace JesterMod.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs' results hang on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Wrapping expected exile text in line breaks checks that it appears as a whole line of
        /// output, not as part of a longer line.
        /// </summary>
        private static readonly string NewLine = Environment.NewLine;

        /// <summary>
        /// The start of a round and its role selection, as a host's game runs them.
        /// </summary>
        private static string SelectRoles() => Game.Capture(() =>
        {
            // Starting the game opens a new round. The second test shows that calling SelectRoles
            // again without this step sends no assignment.
            AmongUsClient.Instance.StartGame();
            new RoleManager().SelectRoles();
        });

        /// <summary>
        /// Covers three sessions: a public lobby, a private lobby where the local player is not the
        /// host, and freeplay.
        /// </summary>
        [Fact]
        public void NoJesterIsAssignedInAPublicLobbyOffTheHostOrOutsideOnlinePlay()
        {
            var game = new Game();
            foreach (string[] session in new[]
            {
                new[] { "online public", "player Host" },
                new[] { "online private", "player Host", "player Me local" },
                new[] { "freeplay", "player Me" }
            })
            {
                game.Run(session);
                // No rpc line may appear, and the stored id must stay null after each session.
                Assert.DoesNotContain("rpc", SelectRoles());
                Assert.Null(Plugin.JesterPlayerId);
            }
        }

        [Fact]
        public void RoleSelectionAssignsOnceARoundAndClearsTheIdWithoutACandidate()
        {
            var game = new Game();
            game.Run("online private", "player Host impostor", "player Crew");
            Assert.Contains("rpc Host 200 1 1 0", SelectRoles());
            // This is a second selection in the same round, with no new StartGame, so nothing may
            // be sent.
            Assert.DoesNotContain("rpc", Game.Capture(() => new RoleManager().SelectRoles()));
            // A fresh StartGame makes selection run again and send the same assignment.
            Assert.Contains("rpc Host 200 1 1 0", SelectRoles());

            // The only non-impostor here is an engineer, and the test expects that to leave no
            // candidate.
            game.Run("online private", "player Host impostor", "player Eng engineer");
            AmongUsClient.Instance.StartGame();
            // Seeding a stale id shows that selection without a candidate clears it instead of
            // leaving the old value.
            Plugin.JesterPlayerId = 1;
            new RoleManager().SelectRoles();
            Assert.Null(Plugin.JesterPlayerId);
        }

        [Fact]
        public void CustomMessagesAreCheckedBeforeTheyAreTaken()
        {
            var game = new Game();
            game.Run("online private", "player Host", "player Me local");
            // A call number other than the custom one is passed on to the stock handler.
            Assert.Contains("Stock RPC handler took call 5", game.Run("rpc Host 5 1 1 0"));

            // Covers four bad messages: one from a sender who is not the host, one with unknown
            // type 3, one with vent flag 2, and one whose payload ends early.
            string rejected = game.Run("rpc Me 200 1 1 0", "rpc Host 200 3 1", "rpc Host 200 1 1 2", "rpc Host 200 1 1");
            Assert.Contains("Rejected custom message from sender OwnerId=1; expected lobby HostId=0.", rejected);
            Assert.Contains("Rejected unknown custom message type=3.", rejected);
            Assert.Contains("Assignment rejected: invalid vent flag=2.", rejected);
            Assert.Contains("Could not read custom message (EndOfStreamException).", rejected);
            // A rejected custom message must not fall through to the stock handler or set an id.
            Assert.DoesNotContain("Stock RPC handler", rejected);
            Assert.Null(Plugin.JesterPlayerId);
        }

        [Fact]
        public void AVictoryMessageForAnotherPlayerOrASecondOneIsIgnored()
        {
            var game = new Game();
            game.Run("online private", "player Host", "player Me local", "player Other", "rpc Host 200 1 1 0");
            // A victory message naming an id other than the assigned one is rejected.
            Assert.Contains("Victory message rejected: ID=2", game.Run("rpc Host 200 2 2"));
            Assert.Contains("Host victory result accepted", game.Run("rpc Host 200 2 1"));
            // Only the first accepted victory counts; a repeat is logged and dropped.
            Assert.Contains("Duplicate victory message ignored.", game.Run("rpc Host 200 2 1"));
        }

        [Fact]
        public void ATieAnotherPlayersExileOrADisconnectedJesterGivesNoVictory()
        {
            var game = new Game();
            game.Run("online private", "player Host impostor", "player Eng engineer", "player Crew", "start");
            foreach (string vote in new[] { "vote tie", "vote Eng" })
            {
                string output = game.Run(vote);
                Assert.DoesNotContain("rpc Host 200 2", output);
                // In these cases the stock end-of-game check still runs.
                Assert.Contains("Stock end-of-game check ran", output);
            }

            // Marks Crew as disconnected before the vote, so its exile must not count as a
            // victory.
            PlayerControl.AllPlayerControls[2].Data.Disconnected = true;
            string disconnected = game.Run("vote Crew");
            Assert.Contains("Victory skipped: exiled PlayerId=2 was disconnected.", disconnected);
            Assert.DoesNotContain("rpc Host 200 2", disconnected);
        }

        [Fact]
        public void TheExileTextIsChangedOncePerGame()
        {
            var game = new Game();
            game.Run("online private", "player Host impostor", "player Crew", "start");
            Assert.Contains(NewLine + "Crew was the Jester." + NewLine, game.Run("vote Crew"));
            // A second exile in the same game gets the stock text back.
            Assert.Contains(NewLine + "Crew was not An Impostor." + NewLine, game.Run("vote Crew"));
            // Starting a new game makes the Jester text available again.
            game.Run("start");
            Assert.Contains(NewLine + "Crew was the Jester." + NewLine, game.Run("vote Crew"));
        }

        [Fact]
        public void TheHotkeysDoNothingWhileTheirSwitchesAreOff()
        {
            var game = new Game();
            // With the default settings, F8 and F9 print nothing.
            Assert.DoesNotContain("[SIMULATION ONLY]", game.Run("freeplay", "player Me", "press F8"));
            Assert.DoesNotContain("[LOBBY RPC TEST]", game.Run("online private", "player Host", "press F9"));
        }

        [Fact]
        public void TheProbeIsRefusedOnceTheGameHasStarted()
        {
            var game = new Game($"[Testing]{NewLine}EnablePrivateLobbyRpcProbe = true{NewLine}");
            game.Run("online private", "player Host", "start");
            // The lobby's start manager may still run a frame after the game has started.
            Input.KeyDownThisFrame = KeyCode.F9;
            string output = Game.Capture(() => new GameStartManager().Update());
            Input.KeyDownThisFrame = KeyCode.None;
            Assert.Contains("Refused: the lobby is starting or a game is already active.", output);
            Assert.DoesNotContain("rpc", output);
        }
    }
}
