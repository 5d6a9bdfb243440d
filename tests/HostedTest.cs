using System;
using System.IO;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using RoundsBugfixes.Plugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoundsBugfixes.Tests
{
    // Plays the host as the stand-in's start does: a fresh menu scene with the plug-in loaded, frames
    // run on demand, and everything destroyed at the end.
    public abstract class HostedTest : IDisposable
    {
        protected HostedTest()
        {
            Program.SetUp();
            Program.AddPlugin(typeof(Plugin.Plugin));
            Program.RunFrames(1);
        }

        public void Dispose() => Program.ShutDown();

        protected static string TracePath => Path.Combine(Paths.BepInExRootPath, "Bugfixes.trace.log");

        protected static string Trace()
        {
            using (FileStream stream = new FileStream(TracePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        protected static void RunUntil(Func<bool> condition)
        {
            for (int frame = 0; frame < 300 && !condition(); frame++)
            {
                Program.RunFrames(1);
            }
            Assert.True(condition());
        }

        // Local multiplayer through the menu: two players join, ready up, and the battle starts.
        protected static void StartMatch()
        {
            MainMenuHandler.instance.PlayLocalMultiplayer();
            PlayerAssigner.instance.CreatePlayer(null, false);
            PlayerAssigner.instance.CreatePlayer(null, false);
            foreach (CharacterSelectionInstance selector in
                     MainMenuHandler.instance.CharacterSelect.GetComponentsInChildren<CharacterSelectionInstance>())
            {
                selector.ReadyUp();
            }
            RunUntil(() => GameManager.instance.battleOngoing);
        }

        // Takes the match into a room with a second client advertising the given protocol.
        protected static Photon.Realtime.Player GoOnline(object peerProtocol)
        {
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.JoinRoom("room");
            Photon.Realtime.Player peer = new Photon.Realtime.Player { ActorNumber = 2 };
            PhotonNetwork.CurrentRoom.Players[peer.ActorNumber] = peer;
            peer.SetCustomProperties(new Hashtable { { RematchProtocol.CapabilityKey, peerProtocol } });
            return peer;
        }

        // The game ends, its prompt opens a frame later, and Yes is answered as a player would.
        protected static void AnswerRematch()
        {
            GM_ArmsRace.instance.GameOver(0);
            Program.RunFrames(2);
            Assert.True(UIHandler.instance.popUpHandler.isPicking);
            Traverse prompt = Traverse.Create(UIHandler.instance.popUpHandler);
            prompt.Field("currentYesNo").SetValue(PopUpHandler.YesNo.Yes);
            prompt.Method("DonePicking").GetValue();
        }

        protected static string PublishedState() =>
            PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(RematchProtocol.ReadyKey, out object state)
                ? (string)state
                : null;
    }
}
