/*
 * Tests the rematch rules apart from the game: the map-readiness wait, the protocol's
 * synchronization and numbering, and the smoke mode that blocks account writes. Each test builds
 * its object directly and checks return values call by call.
 */
using FriendlyFoe.Platform;
using HarmonyLib;
using RoundsBugfixes.Plugin;
using Steamworks;
using Xunit;

namespace RoundsBugfixes.Tests
{
    public class RulesTests
    {
        [Fact]
        public void MapWaitChecksDeadlineFirstAndNeedsLocalMap()
        {
            // The wait starts at 10.0. With a null local state it keeps waiting and does not
            // publish, even with two matching entries.
            RematchMapWait wait = new RematchMapWait(10.0);
            Assert.Equal(RematchMapStatus.Waiting, wait.Poll(10.0, null, false, new object[] { "1:2", "1:2" }, out bool publish));
            Assert.False(publish);
            // With a state and the third argument true, an empty entry list is Ready. At 40.0 the
            // same inputs time out, because the deadline is checked first.
            Assert.Equal(RematchMapStatus.Ready, wait.Poll(10.0, "1:2", true, new object[0], out publish));
            Assert.Equal(RematchMapStatus.TimedOut, wait.Poll(40.0, "1:2", true, new object[0], out publish));
        }

        [Fact]
        public void MapWaitNeedsExactlyTwoMatchingEntriesAndPublishesOnceASecond()
        {
            RematchMapWait wait = new RematchMapWait(10.0);
            // The first poll publishes, the one at 10.5 does not, and the one at 11.0 does again.
            // Three matching entries or one keep waiting, while two equal to the local state give
            // Ready.
            Assert.Equal(RematchMapStatus.Waiting, wait.Poll(10.0, "1:2", false, new object[] { "1:2", "1:3" }, out bool publish));
            Assert.True(publish);
            Assert.Equal(RematchMapStatus.Waiting, wait.Poll(10.5, "1:2", false, new object[] { "1:2", "1:2", "1:2" }, out publish));
            Assert.False(publish);
            Assert.Equal(RematchMapStatus.Waiting, wait.Poll(11.0, "1:2", false, new object[] { "1:2" }, out publish));
            Assert.True(publish);
            Assert.Equal(RematchMapStatus.Ready, wait.Poll(11.5, "1:2", false, new object[] { "1:2", "1:2" }, out publish));
        }

        [Fact]
        public void SynchronizingNeedsTwoClientsAdvertisingIntegerVersion()
        {
            // True as the first argument is enough on its own. Otherwise exactly two integer
            // entries with the same value are needed.
            Assert.True(RematchProtocol.CanSynchronize(true, new object[0]));
            Assert.True(RematchProtocol.CanSynchronize(false, new object[] { 2, 2 }));
            Assert.False(RematchProtocol.CanSynchronize(false, new object[] { 2 }));
            Assert.False(RematchProtocol.CanSynchronize(false, new object[] { 2, 2, 2 }));
            Assert.False(RematchProtocol.CanSynchronize(false, new object[] { 2, "2" }));
            Assert.False(RematchProtocol.CanSynchronize(false, new object[] { 2, null }));
            Assert.False(RematchProtocol.CanSynchronize(false, new object[] { 2, 1 }));
        }

        [Fact]
        public void LobbyCycleMustGrowAndRestartsNumbering()
        {
            RematchProtocol protocol = new RematchProtocol();
            protocol.NextRematch();
            protocol.NextRematch();
            // After two rematches the state is rematch count then level.
            Assert.Equal("2:7", protocol.MapState(7));
            // -1 is rejected. 3 is accepted and restarts numbering at 1 under a cycle prefix,
            // after which 3 or 2 is rejected and changes nothing. BeginRoom returns to count 0
            // with no prefix.
            Assert.False(protocol.EnterLobbyCycle(-1));
            Assert.True(protocol.EnterLobbyCycle(3));
            protocol.NextRematch();
            Assert.Equal("3:1:7", protocol.MapState(7));
            Assert.False(protocol.EnterLobbyCycle(3));
            Assert.False(protocol.EnterLobbyCycle(2));
            Assert.Equal("3:1:7", protocol.MapState(7));
            protocol.BeginRoom();
            Assert.Equal("0:7", protocol.MapState(7));
        }

        [Fact]
        public void LocalSmokeSuppressesAccountWrites()
        {
            Harmony harmony = new Harmony("tests.smoke");
            BugfixesSmoke.Install(harmony);
            try
            {
                Assert.False(SteamUserStats.SetStat("wins", 1));
                PlatformManager.UnlockAchievement("first_win");
                Assert.False(SteamUserStats.Record.ContainsKey("wins"));
                Assert.False(PlatformManager.Record.ContainsKey("first_win"));
            }
            finally
            {
                // Unpatching runs even after a failed assert, so later tests see the calls
                // unpatched.
                harmony.UnpatchSelf();
            }
        }
    }
}
