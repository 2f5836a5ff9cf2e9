/*
 * Each test builds a fresh Game (a new folder, optional config text, patches loaded again), plays
 * host-program commands through it, and checks the printed text or the plug-in's static fields. A
 * line such as "rpc Host 200 1 5 0" is what FinishRpcImmediately prints for a message sent on the
 * host's net id with call 200. The "rpc" command takes the same form as a typed incoming message,
 * so sent and received messages read alike.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace JesterMod.Tests
{
    /// <summary>
    /// One test a job of the plug-in, through its load and the game's calls.
    /// </summary>
    public class JobTests
    {
        private static readonly string NewLine = Environment.NewLine;

        [Fact]
        public void LoadWritesTheDefaultsAndReadsAnEditedVentSetting()
        {
            new Game();
            string config = File.ReadAllText(Game.ConfigPath);
            Assert.Contains("EnablePracticeVictoryTest = false", config);
            Assert.Contains("RunPracticeVictoryTest = F8", config);
            Assert.Contains("EnablePrivateLobbyRpcProbe = false", config);
            Assert.Contains("SendPrivateLobbyRpcProbe = F9", config);
            Assert.Contains("JesterCanVent = false", config);

            // The written defaults are reused with only the vent line changed, so the second load
            // in a new folder reads true for that key.
            var edited = new Game(config.Replace("JesterCanVent = false", "JesterCanVent = true"));
            Assert.Contains("JesterCanVent loaded: True (default false).", edited.StartOutput);
        }

        [Fact]
        public void TheModStampShowsAfterModManagerAwake()
        {
            var game = new Game();
            // Nothing in the host program sets the registration string this line prints, so the
            // text checked here must come from the plug-in's load or from ModManager's wake-up.
            Assert.Contains("[Game] Mod stamp shown for registration 75cdfc2c-1367-4b16-a36d-b53f8637a3f5.", game.StartOutput);
        }

        [Fact]
        public void APrivateHostPicksTheOnlyOrdinaryConnectedRealCrewmateAndSendsIt()
        {
            var game = new Game();
            game.Run("online private", "player Host impostor", "player Sci scientist", "player Eng engineer",
                "player Gone gone", "player Fake", "player Crew");
            // Index 4 is Fake. With Host an Impostor, Sci and Eng in other roles and Gone
            // disconnected, Crew (id 5) is the only player left, and 5 is the payload byte checked
            // below.
            PlayerControl.AllPlayerControls[4].notRealPlayer = true;
            // The pick is random, so a wrongly admitted candidate shows within a few rounds.
            for (int round = 0; round < 20; round++)
            {
                Assert.Contains("rpc Host 200 1 5 0", game.Run("start"));
                Assert.Equal((byte)5, Plugin.JesterPlayerId);
            }
        }

        [Fact]
        public void AModdedClientTakesTheHostsAssignmentAndVictory()
        {
            var game = new Game();
            // Me is local but joins second, so its owner id 1 differs from HostId 0 and this
            // client is not host. Both messages arrive as if sent by Host: the first names id 1,
            // and its last byte 1 goes with JesterVentingAllowed being true.
            game.Run("online private", "player Host", "player Me local", "rpc Host 200 1 1 1", "rpc Host 200 2 1");
            Assert.Equal((byte)1, Plugin.JesterPlayerId);
            Assert.True(Plugin.JesterVentingAllowed);
            string end = game.Run("end");
            Assert.Contains("Winners: Me" + NewLine, end);
            Assert.Contains("Title: JESTER WINS!", end);
        }

        [Fact]
        public void TheJestersOwnIntroShowsNeutralJesterAndItsGoal()
        {
            var game = new Game();
            string jester = game.Run("online private", "player Host", "player Me local", "rpc Host 200 1 1 0", "start");
            Assert.Contains("Team: NEUTRAL", jester);
            Assert.Contains("Role: JESTER", jester);
            Assert.Contains("Blurb: Get voted out to win!", jester);

            // The same Game is reused. "online private" clears the players, so Host and Me get ids
            // 0 and 1 again, and this payload names Host, leaving the local player's intro stock.
            string other = game.Run("online private", "player Host", "player Me local", "rpc Host 200 1 0 0", "start");
            Assert.Contains("Team: Crewmate", other);
            Assert.Contains("Role: Crewmate", other);
        }

        [Fact]
        public void TheJesterVentsExactlyAsTheHostSaysAndOtherRolesKeepTheStockAnswer()
        {
            foreach (bool canVent in new[] { true, false })
            {
                // Only the vent key is given; the other settings keep their defaults. Host is
                // local and hosts, so "start" picks the sole plain Crewmate, Crew.
                var game = new Game($"[Jester]{NewLine}JesterCanVent = {canVent}{NewLine}");
                string output = game.Run("online private", "player Host impostor", "player Eng engineer", "player Sci scientist",
                    "player Crew", "start", "vent Crew", "vent Host", "vent Eng", "vent Sci");
                Assert.Contains($"Crew {(canVent ? "may" : "may not")} vent.", output);
                Assert.Contains("Host may vent.", output);
                Assert.Contains("Eng may vent.", output);
                Assert.Contains("Sci may not vent.", output);
            }
        }

        [Fact]
        public void VotingTheJesterOutShowsThatItWasTheJester()
        {
            var game = new Game();
            // Crew (id 2) is named by the typed message. The local player is Me, a client, so the
            // exile runs without host duties.
            string output = game.Run("online private", "player Host", "player Me local", "player Crew", "rpc Host 200 1 2 0", "vote Crew");
            Assert.Contains(NewLine + "Crew was the Jester." + NewLine, output);
            // A client leaves the result to the host and keeps the stock end check.
            Assert.DoesNotContain("End of game requested", output);
            Assert.Contains("Stock end-of-game check ran", output);
        }

        [Fact]
        public void TheJesterVotedOutWinsAlone()
        {
            var game = new Game();
            game.Run("online private", "player Host impostor", "player Eng engineer", "player Crew", "start");
            string vote = game.Run("vote Crew");
            // At start the host picked Crew, id 2, as the only eligible player, so the vote sends
            // call 200 with payload 2 2.
            Assert.Contains("rpc Host 200 2 2" + NewLine, vote);
            Assert.Contains("End of game requested", vote);
            Assert.DoesNotContain("Stock end-of-game check ran", vote);

            string end = game.Run("end");
            Assert.Contains("Winners: Crew" + NewLine, end);
            Assert.Contains("Title: JESTER WINS!", end);
        }

        [Fact]
        public void TheFreePlayDryRunPassesAllChecks()
        {
            var game = new Game($"[Testing]{NewLine}EnablePracticeVictoryTest = true{NewLine}");
            string output = game.Run("freeplay", "player Me", "press F8");
            // Me is the only player and is local in a free-play session. F8 runs the dry run
            // because the test setting is enabled in the config.
            Assert.Contains("Dry run PASSED: 7/7 eligibility checks passed.", output);
        }

        [Fact]
        public void TheLobbyProbeSendsTheHostsOwnIdOncePerLobby()
        {
            var game = new Game($"[Testing]{NewLine}EnablePrivateLobbyRpcProbe = true{NewLine}");
            string first = game.Run("online private", "player Host", "player Guest", "press F9", "press F9");
            // The second F9 in the same lobby prints no second message.
            Assert.Single(Regex.Matches(first, "rpc Host 200 1 0 0"));

            // A new session gets a new GameId, so the probe is sent again with Host's id 0.
            string nextLobby = game.Run("online private", "player Host", "player Guest", "press F9");
            Assert.Contains("rpc Host 200 1 0 0", nextLobby);
        }
    }
}
