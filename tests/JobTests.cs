/*
 * Runs the plugin inside the hosted game from HostedTest, drives real game objects, and checks
 * their state along with the tab-separated trace. The tests cover loading and unloading, fixes to
 * guns, the dev console font and player visibility, the rematch flow, and window fitting. The
 * rematch flow is tested offline, online with a peer that advertises the protocol, and online with
 * a peer that lacks it. Frames advance through RunUntil or Program.RunFrames before any assertion
 * that depends on them.
 */
using System.IO;
using ExitGames.Client.Photon;
using Photon.Pun;
using RoundsBugfixes.Plugin;
using TMPro;
using UnityEngine;
using Xunit;

namespace RoundsBugfixes.Tests
{
    public class JobTests : HostedTest
    {
        [Fact]
        public void LoadTracesAndUnloadRestoresStockCode()
        {
            // Takes the first trace line and drops its first tab-separated field, so the check
            // reads the first event's name and details.
            Assert.StartsWith("plugin_loaded\tunity=stand-in;standalone=true", Trace().Split('\n')[0].Split(new[] { '\t' }, 2)[1]);
            Program.ShutDown();
            // After shutdown, the same steps as in ResetStatsClearsAutoFireRestriction leave the
            // flag set, so ResetStats has its stock behaviour back.
            Gun gun = new GameObject("Gun").AddComponent<Gun>();
            gun.dontAllowAutoFire = true;
            gun.ResetStats();
            Assert.True(gun.dontAllowAutoFire);
            // The trace is closed: it can be opened with no sharing.
            File.Open(TracePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void ResetStatsClearsAutoFireRestriction()
        {
            Gun gun = new GameObject("Gun").AddComponent<Gun>();
            gun.dontAllowAutoFire = true;
            gun.ResetStats();
            Assert.False(gun.dontAllowAutoFire);
        }

        [Fact]
        public void SandboxConsoleRendersCyrillicWhileOpen()
        {
            MainMenuHandler.instance.PlaySandbox();
            DevConsole console = Object.FindObjectOfType<DevConsole>();
            TMP_Text label = console.inputField.textComponent;
            TMP_FontAsset original = label.font;
            const string input = "Ёё Фрост Щит Яя 123";
            // The console is opened before the text is set and the meshes are forced, so the
            // characters are rendered with the font the console uses while open.
            console.ToggleConsole();
            console.inputField.SetTextWithoutNotify(input);
            console.inputField.ForceLabelUpdate();
            label.ForceMeshUpdate();
            for (int i = 0; i < input.Length; i++)
            {
                // Each rendered element must carry the same code point as its input character, so
                // no Cyrillic letter falls back to another glyph.
                Assert.Equal(input[i], (char)label.textInfo.characterInfo[i].textElement.unicode);
            }
            // Closing restores the original font and reopening swaps it out again. Shutting the
            // plugin down while the console is open still hands the original font back.
            console.ToggleConsole();
            Assert.Same(original, label.font);
            console.ToggleConsole();
            Assert.NotSame(original, label.font);
            Program.ShutDown();
            Assert.Same(original, label.font);
        }

        [Fact]
        public void PlayersVisibilitySnapsHeldWeaponsToPlayers()
        {
            MainMenuHandler.instance.PlayLocalMultiplayer();
            PlayerAssigner.instance.CreatePlayer(null, false);
            PlayerAssigner.instance.CreatePlayer(null, false);
            PlayerManager manager = PlayerManager.instance;
            manager.players[0].transform.position = new Vector3(1f, 2f, 0f);
            Holdable weapon = manager.players[0].GetComponent<Holding>().holdable;
            weapon.transform.position = new Vector3(9f, 9f, 0f);
            weapon.rig.velocity = new Vector2(5f, 5f);
            weapon.rig.angularVelocity = 90f;
            // The second player holds nothing and a null entry is added to the players list, so
            // SetPlayersVisible must get past both.
            manager.players[1].GetComponent<Holding>().holdable = null;
            manager.players.Add(null);
            manager.SetPlayersVisible(false);
            // Both players get two frames of ignored wall collision. The weapon, left at (9, 9)
            // while moving and spinning, is moved to the holder's y of 2 with its body stopped.
            Assert.Equal(2, manager.players[0].GetComponent<PlayerCollision>().wallIgnoredFrames);
            Assert.Equal(2, manager.players[1].GetComponent<PlayerCollision>().wallIgnoredFrames);
            Assert.Equal(2f, weapon.transform.position.y);
            Assert.Equal(2f, weapon.rig.position.y);
            Assert.Equal(0f, weapon.rig.velocity.x);
            Assert.Equal(0f, weapon.rig.angularVelocity);
        }

        [Fact]
        public void OfflineRematchLoadsOneMapAndStartsBattle()
        {
            // The level ID is read before the rematch, so the check below shows that exactly one
            // map was loaded.
            StartMatch();
            int level = MapManager.instance.currentLevelID;
            AnswerRematch();
            // A death while the rematch prepares ends no round.
            GM_ArmsRace.instance.PlayerDied(PlayerManager.instance.players[1], 1);
            Assert.Equal(0, GM_ArmsRace.instance.p1Points);
            RunUntil(() => Trace().Contains("\trematch_battle_ready\t"));
            Assert.Contains("\trematch_preview_skipped\t", Trace());
            Assert.Contains("\trematch_map_ready\tlocal_map_loaded", Trace());
            Assert.Equal(level + 1, MapManager.instance.currentLevelID);
            // Both prompt animations must stop looping and finish playing once the battle is on.
            PopUpHandler prompt = UIHandler.instance.popUpHandler;
            Assert.False(prompt.yesPart.loop || prompt.noPart.loop);
            Assert.True(prompt.yesAnim.playedOut && prompt.noAnim.playedOut);
            Assert.True(GameManager.instance.battleOngoing);
        }

        [Fact]
        public void OnlineRematchWaitsForPeerToLoadSameMap()
        {
            StartMatch();
            Photon.Realtime.Player peer = GoOnline(RematchProtocol.Version);
            AnswerRematch();
            RunUntil(() => PublishedState() != null);
            Assert.Contains("\trematch_ready_publish\tstate=" + PublishedState() + ";queued=True", Trace());
            // A readiness value that differs from the local state keeps the wait going, and no
            // map_ready event appears after three frames.
            peer.SetCustomProperties(new Hashtable { { RematchProtocol.ReadyKey, "0:99" } });
            Program.RunFrames(3);
            Assert.DoesNotContain("\trematch_map_ready\t", Trace());
            // Once the peer publishes the same state, the wait ends with both clients on a
            // matching map.
            peer.SetCustomProperties(new Hashtable { { RematchProtocol.ReadyKey, PublishedState() } });
            RunUntil(() => Trace().Contains("\trematch_battle_ready\t"));
            Assert.Contains("\trematch_map_ready\tboth_clients_loaded_matching_map", Trace());
        }

        [Fact]
        public void RematchWithPeerLackingProtocolRunsStock()
        {
            StartMatch();
            // Without a protocol version on the peer, the rematch takes the game's own path, which
            // advances the level ID by two and writes no rematch_ events.
            GoOnline(null);
            int level = MapManager.instance.currentLevelID;
            AnswerRematch();
            RunUntil(() => GameManager.instance.battleOngoing);
            Assert.Equal(level + 2, MapManager.instance.currentLevelID);
            Assert.DoesNotContain("\trematch_", Trace());
        }

        [Fact]
        public void PeerLeavingDuringWaitFailsRematch()
        {
            StartMatch();
            GoOnline(RematchProtocol.Version);
            AnswerRematch();
            RunUntil(() => PublishedState() != null);
            // Removing actor 2 mid-wait cancels readiness. Within two frames the rematch fails,
            // the battle does not start, the room is left and the main menu opens.
            PhotonNetwork.CurrentRoom.Players.Remove(2);
            Program.RunFrames(2);
            Assert.Contains("\trematch_failed\tmap_readiness_cancelled", Trace());
            Assert.False(GameManager.instance.battleOngoing);
            Assert.False(PhotonNetwork.InRoom);
            Assert.True(MainMenuHandler.instance.isOpen);
        }

        [Fact]
        public void JoiningRoomAdvertisesProtocolAndMenuClearsOnlyReadiness()
        {
            // A readiness value set before joining is gone after the join, and the capability key
            // holds the protocol version.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { RematchProtocol.ReadyKey, "1:1" } });
            PhotonNetwork.JoinRoom("room");
            Assert.Equal(RematchProtocol.Version, PhotonNetwork.LocalPlayer.CustomProperties[RematchProtocol.CapabilityKey]);
            Assert.Null(PublishedState());
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { RematchProtocol.ReadyKey, "1:1" } });
            // Going to the menu removes the readiness value but keeps the capability advertised
            // for the room.
            GameManager.instance.GoToMenu();
            Assert.Null(PublishedState());
            Assert.True(PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(RematchProtocol.CapabilityKey));
        }

        [Fact]
        public void LobbyCycleNumbersRematchStates()
        {
            StartMatch();
            GoOnline(RematchProtocol.Version);
            // Cycle 3 is accepted, then -1 and a repeat of 3 are rejected, so the state below
            // carries cycle 3 and rematch 1.
            Plugin.Plugin.EnterRematchLobbyCycle(3);
            Plugin.Plugin.EnterRematchLobbyCycle(-1);
            Plugin.Plugin.EnterRematchLobbyCycle(3);
            AnswerRematch();
            RunUntil(() => PublishedState() != null);
            Assert.Equal("3:1:" + MapManager.instance.currentLevelID, PublishedState());
        }

        [Fact]
        public void WindowedRequestsAtDisplaySizeAreFitted()
        {
            // A windowed 1920×1080 request comes back as 1600×900, through both overloads. A
            // smaller windowed size and a fullscreen request pass unchanged.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            Assert.Equal((1600, 900), (Screen.width, Screen.height));
            Screen.SetResolution(1920, 1080, false);
            Assert.Equal(1600, Screen.width);
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            Assert.Equal(1280, Screen.width);
            Screen.SetResolution(1920, 1080, true);
            Assert.Equal(1920, Screen.width);
        }

        [Fact]
        public void TooLargeWindowIsFittedAfterLoadAndStandsAfterUnload()
        {
            // With the plugin shut down, the oversized window stands as requested. Loading the
            // plugin and running one frame fits it to 1600×900.
            Program.ShutDown();
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            Assert.Equal(1920, Screen.width);
            Program.AddPlugin(typeof(Plugin.Plugin));
            Program.RunFrames(1);
            Assert.Equal((1600, 900), (Screen.width, Screen.height));
        }
    }
}
