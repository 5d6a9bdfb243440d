/*
 * Installs Harmony patches that change sandbox console text input, player visibility changes, gun
 * stat resets, windowed resolution and the arms-race rematch flow, and writes timestamped events
 * to a trace log. The rematch path runs through several patches: a GameOver prefix captures a
 * session token, room, offline flag and the previous map, a ResetMatch postfix arms it, and a
 * DoStartGame postfix wraps the start coroutine. At its first realtime wait, that wrapper waits
 * until the new map is loaded and, online, until both peers publish the same map state through
 * Photon custom properties. It then holds the battle until two players have spawned, returning to
 * the menu on a 30-second timeout. Every cancel replaces the session token, so older coroutines
 * see themselves as inactive and stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace RoundsBugfixes.Plugin
{
    using Player = global::Player;

    [BepInPlugin(Id, "Bugfixes", "1.0.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "local.rounds.bugfixes";
        private readonly SandboxInputFont _sandboxInputFont = new SandboxInputFont();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly RematchProtocol _rematchProtocol = new RematchProtocol();
        private Harmony _harmony;
        private Harmony _smokeHarmony;
        private StreamWriter _trace;
        /// <summary>
        /// Map that was current at game over; the wait treats the rematch map as loaded only once
        /// the current map differs from this one and this one's scene is unloaded.
        /// </summary>
        private MapWrapper _mapBeforeRematch;
        /// <summary>
        /// A new object for each captured rematch, compared by reference as an identity token; null
        /// means no rematch is being tracked.
        /// </summary>
        private object _rematchSession;
        private Room _rematchRoom;
        /// <summary>
        /// Captured so that a later switch between online and offline mode makes IsRematchActive
        /// fail.
        /// </summary>
        private bool _offlineRematch;
        /// <summary>
        /// Set by the ResetMatch postfix and consumed by the next DoStartGame postfix, so only one
        /// start per reset gets wrapped.
        /// </summary>
        private bool _rematchArmed;
        /// <summary>
        /// While true, the PlayerDied prefix skips the stock method, so no round can end during
        /// rematch preparation.
        /// </summary>
        private bool _rematchPreparing;

        internal static Plugin Instance { get; private set; }

        private void Awake()
        {
            // Set first because every static patch method reaches plugin state through Instance.
            Instance = this;
            // A command-line value overrides the default trace path. A bare prefix keeps the
            // default.
            string path = CommandLineValue("--rounds-bugfixes-trace=");
            // A bare prefix yields an empty string, which also falls back to the default path.
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Paths.BepInExRootPath, "Bugfixes.trace.log");
            }
            // GetFullPath makes a bare file name resolve to the working directory, because
            // GetDirectoryName would otherwise return an empty string and CreateDirectory rejects
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Overwrites any earlier log; AutoFlush keeps lines written before an Application.Quit
            // in the smoke runs.
            _trace = new StreamWriter(path, false) { AutoFlush = true };
            _harmony = new Harmony(Id);
            _sandboxInputFont.Install(_harmony);
            InstallPlayerVisibilityHooks(_harmony);
            InstallRematchHooks(_harmony);
            WindowedResolutionFix.Install(_harmony, gameObject);
            _harmony.Patch(AccessTools.Method(typeof(Gun), nameof(Gun.ResetStats)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(ResetAutoFireRestriction)));
            gameObject.AddComponent<BugfixesRoomCallbacks>();
            // Smoke patches use their own Harmony id, so they are installed only on request and
            // removed separately in OnDestroy.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--rounds-bugfixes-local-smoke") >= 0)
            {
                _smokeHarmony = new Harmony(Id + ".smoke");
                BugfixesSmoke.Install(_smokeHarmony);
                gameObject.AddComponent<BugfixesSmoke>();
            }
            WriteTrace("plugin_loaded", "unity=" + Application.unityVersion + ";standalone=true");
            Logger.LogInfo("Bugfixes loaded: sandbox Cyrillic, player visibility and rematches.");
        }

        /// <summary>
        /// Postfix on Gun.ResetStats: every stat reset clears dontAllowAutoFire, so the flag never
        /// survives a reset.
        /// </summary>
        private static void ResetAutoFireRestriction(Gun __instance)
        {
            __instance.dontAllowAutoFire = false;
        }

        /// <summary>
        /// Runs as a coroutine that polls each frame until both menu singletons exist, then starts
        /// at most one of the two smoke runs. A hold that fails to parse stays 0, and the value is
        /// clamped to 0..120 seconds.
        /// </summary>
        private IEnumerator Start()
        {
            while (MainMenuHandler.instance == null || LoadingScreen.instance == null)
            {
                yield return null;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--rounds-bugfixes-window-smoke") >= 0)
            {
                yield return WindowedResolutionSmoke.Run(this);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--rounds-bugfixes-sandbox-font-smoke") >= 0)
            {
                int.TryParse(CommandLineValue("--rounds-bugfixes-smoke-hold="), out int hold);
                yield return SandboxFontSmoke.Run(this, Math.Max(0, Math.Min(120, hold)));
            }
        }

        /// <summary>
        /// Returns the remainder of the first argument that starts with the prefix (ordinal,
        /// case-sensitive), an empty string for a bare prefix, or null when none matches.
        /// </summary>
        private static string CommandLineValue(string prefix)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith(prefix, StringComparison.Ordinal))
                {
                    return args[i].Substring(prefix.Length);
                }
            }
            return null;
        }

        /// <summary>
        /// Each line reads elapsed seconds to three decimals in invariant culture, a tab, the event
        /// name, a tab and the detail, for example "12.345\tplugin_loaded\t…". Line breaks in the
        /// detail become spaces so one event stays on one line, and nothing is written once _trace
        /// is null.
        /// </summary>
        internal void WriteTrace(string name, string detail)
        {
            _trace?.WriteLine(_clock.Elapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)
                              + "\t" + name + "\t" + detail.Replace('\r', ' ').Replace('\n', ' '));
        }

        /// <summary>
        /// Undoes Awake. Both Harmony instances are unpatched and Instance is cleared, so any patch
        /// that still runs finds a null Instance and falls back to stock behaviour.
        /// </summary>
        private void OnDestroy()
        {
            StopAllCoroutines();
            _sandboxInputFont.Dispose();
            Destroy(GetComponent<BugfixesRoomCallbacks>());
            Destroy(GetComponent<WindowedResolutionFix>());
            _harmony?.UnpatchSelf();
            _smokeHarmony?.UnpatchSelf();
            _trace?.Dispose();
            _trace = null;
            Instance = null;
        }

        private void InstallPlayerVisibilityHooks(Harmony harmony)
        {
            // Wraps PlayerManager.SetPlayersVisible with a prefix and a postfix.
            harmony.Patch(AccessTools.Method(typeof(PlayerManager), nameof(PlayerManager.SetPlayersVisible)),
                new HarmonyMethod(typeof(Plugin), nameof(AllowOffscreenTeleport)),
                new HarmonyMethod(typeof(Plugin), nameof(MoveOffscreenWeapons)));
        }

        /// <summary>
        /// Prefix: asks each non-null player's PlayerCollision, when present, to ignore walls for
        /// two frames before the visibility change runs.
        /// </summary>
        private static void AllowOffscreenTeleport(PlayerManager __instance)
        {
            foreach (Player player in __instance.players)
            {
                if (player != null)
                {
                    player.GetComponent<PlayerCollision>()?.IgnoreWallForFrames(2);
                }
            }
        }

        /// <summary>
        /// Postfix: moves each held item and its rigidbody onto its player's position and stops its
        /// motion, so the item is placed with the player rather than left at its old spot.
        /// </summary>
        private static void MoveOffscreenWeapons(PlayerManager __instance)
        {
            foreach (Player player in __instance.players)
            {
                if (player == null)
                {
                    continue;
                }
                Holdable holdable = player.GetComponent<Holding>()?.holdable;
                if (holdable == null)
                {
                    continue;
                }
                holdable.transform.position = player.transform.position;
                if (holdable.rig != null)
                {
                    holdable.rig.position = player.transform.position;
                    holdable.rig.velocity = Vector2.zero;
                    holdable.rig.angularVelocity = 0f;
                }
            }
        }

        /// <summary>
        /// The GameOver prefix captures state, ResetMatch arms it and DoStartGame wraps the start.
        /// GameOverRematch loses its map preload, GetRematchYesNo hides the prompt, and PlayerDied
        /// is blocked while preparing. OnDisable and GoToMenu clear the state.
        /// </summary>
        private void InstallRematchHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), nameof(GM_ArmsRace.GameOver)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(CaptureRematch)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), nameof(GM_ArmsRace.ResetMatch)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(ArmRematch)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), nameof(GM_ArmsRace.OnDisable)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(CancelRematch)));
            harmony.Patch(AccessTools.Method(typeof(GameManager), nameof(GameManager.GoToMenu)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(ResetRematchBeforeSceneReload)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), nameof(GM_ArmsRace.GameOverRematch)),
                transpiler: new HarmonyMethod(typeof(Plugin), nameof(ReplacePreviewLoad)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), nameof(GM_ArmsRace.GetRematchYesNo)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(DismissRematchPrompt)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), nameof(GM_ArmsRace.DoStartGame)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(WrapRematchStart)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), nameof(GM_ArmsRace.PlayerDied)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(AllowRoundEnding)));
        }

        /// <summary>
        /// Offline always passes. Online, the local client must be in a room, and the room must
        /// hold exactly two players whose capability property equals Version. A player without the
        /// property adds null, which fails the check.
        /// </summary>
        private static bool CanSynchronizeRematch()
        {
            if (PhotonNetwork.OfflineMode)
            {
                return true;
            }
            Room room = PhotonNetwork.CurrentRoom;
            if (!PhotonNetwork.InRoom || room == null)
            {
                return false;
            }
            List<object> versions = new List<object>();
            foreach (Photon.Realtime.Player player in room.Players.Values)
            {
                player.CustomProperties.TryGetValue(RematchProtocol.CapabilityKey, out object version);
                versions.Add(version);
            }
            // Passes false for offline because the offline case has already returned.
            return RematchProtocol.CanSynchronize(false, versions);
        }

        /// <summary>
        /// Cancels first so that state left from an earlier game is dropped. If the peers cannot
        /// synchronize, nothing is captured, and the later patches leave the stock rematch
        /// unchanged.
        /// </summary>
        private static void CaptureRematch()
        {
            Plugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            CancelRematch();
            if (!CanSynchronizeRematch())
            {
                return;
            }
            plugin._rematchSession = new object();
            plugin._rematchRoom = PhotonNetwork.CurrentRoom;
            plugin._offlineRematch = PhotonNetwork.OfflineMode;
            plugin._mapBeforeRematch = MapManager.instance?.currentMap;
        }

        /// <summary>
        /// Bumps the rematch number so that map states published for an earlier rematch in the same
        /// lobby cycle can no longer match.
        /// </summary>
        private static void ArmRematch()
        {
            Plugin plugin = Instance;
            if (plugin == null || plugin._rematchSession == null)
            {
                return;
            }
            plugin._rematchProtocol.NextRematch();
            plugin._rematchArmed = true;
        }

        /// <summary>
        /// Clears only the captured state and leaves the protocol counters alone. Replacing the
        /// session makes every running rematch coroutine see itself as inactive.
        /// </summary>
        internal static void CancelRematch()
        {
            Plugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            plugin._rematchSession = null;
            plugin._rematchRoom = null;
            plugin._mapBeforeRematch = null;
            plugin._rematchArmed = false;
            plugin._rematchPreparing = false;
        }

        /// <summary>
        /// Also resets the lobby cycle and the rematch number, for joining or leaving a room.
        /// </summary>
        internal static void ResetRoomRematch()
        {
            CancelRematch();
            Instance?._rematchProtocol.BeginRoom();
        }

        /// <summary>
        /// A cycle is accepted only when it is non-negative and above the last one, for example
        /// after cycle 3 a 3 is ignored and a 4 is taken. Acceptance resets the number and cancels
        /// any tracked rematch.
        /// </summary>
        public static void EnterRematchLobbyCycle(int cycle)
        {
            if (Instance?._rematchProtocol.EnterLobbyCycle(cycle) == true)
            {
                CancelRematch();
            }
        }

        /// <summary>
        /// Online, the counters are kept and only the local ready property is set to null, so peers
        /// stop seeing a stale map state. Otherwise a full room reset is done.
        /// </summary>
        private static void ResetRematchBeforeSceneReload()
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            {
                CancelRematch();
                Hashtable clearedReadiness = new Hashtable();
                clearedReadiness.Add(RematchProtocol.ReadyKey, null);
                PhotonNetwork.LocalPlayer.SetCustomProperties(clearedReadiness);
                return;
            }
            ResetRoomRematch();
        }

        /// <summary>
        /// Finds the first call to MapManager.LoadNextLevel in GameOverRematch and redirects it to
        /// LoadRematchPreview. That static method takes the manager as its first argument, so the
        /// stack built for the instance call still fits. The opcode becomes call because the target
        /// is static.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplacePreviewLoad(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo load = AccessTools.Method(typeof(MapManager), nameof(MapManager.LoadNextLevel));
            MethodInfo replacement = AccessTools.Method(typeof(Plugin), nameof(LoadRematchPreview));
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            CodeInstruction call = result.Find(code => code.Calls(load));
            if (call == null)
            {
                // Throwing makes patching fail visibly instead of leaving the preload in place.
                throw new InvalidOperationException("Bugfixes could not locate the stock rematch map preload.");
            }
            call.opcode = OpCodes.Call;
            call.operand = replacement;
            return result;
        }

        /// <summary>
        /// Without a captured session the stock preload runs. With one, the load is skipped and
        /// only traced.
        /// </summary>
        private static void LoadRematchPreview(MapManager manager, bool callInImmediately, bool forceLoad)
        {
            if (Instance?._rematchSession == null)
            {
                manager.LoadNextLevel(callInImmediately, forceLoad);
                return;
            }
            Instance.WriteTrace("rematch_preview_skipped", "map_is_requested_after_both_votes");
        }

        /// <summary>
        /// Prefix that stops both prompt parts and plays their out animations; being void, it lets
        /// the stock method run afterwards.
        /// </summary>
        private static void DismissRematchPrompt()
        {
            PopUpHandler prompt = UIHandler.instance?.popUpHandler;
            if (prompt == null)
            {
                return;
            }
            prompt.yesPart.Stop();
            prompt.noPart.Stop();
            prompt.yesAnim.PlayOut();
            prompt.noAnim.PlayOut();
        }

        /// <summary>
        /// Returning false skips PlayerDied; with no Instance it returns true.
        /// </summary>
        private static bool AllowRoundEnding()
        {
            return Instance?._rematchPreparing != true;
        }

        /// <summary>
        /// Replaces the stock start coroutine only when a rematch is both armed and captured,
        /// passing the current rematch number as part of the identity check.
        /// </summary>
        private static void WrapRematchStart(GM_ArmsRace __instance, ref IEnumerator __result)
        {
            Plugin plugin = Instance;
            if (plugin == null || !plugin._rematchArmed || plugin._rematchSession == null)
            {
                return;
            }
            plugin._rematchArmed = false;
            __result = plugin.RunRematchStart(
                __instance, __result, plugin._rematchSession, plugin._mapBeforeRematch, plugin._rematchProtocol.Number);
        }

        /// <summary>
        /// Replays the stock coroutine step by step. Its first WaitForSecondsRealtime is replaced
        /// by WaitForBothMaps and every other yield passes through. After the stock steps end,
        /// battleOngoing stays false until both players are in and the map has been entered.
        /// </summary>
        private IEnumerator RunRematchStart(
            GM_ArmsRace game, IEnumerator original, object session, MapWrapper oldMap, int number)
        {
            _rematchPreparing = true;
            bool waitedForLoad = false;
            try
            {
                while (IsRematchActive(game, session, number) && original.MoveNext())
                {
                    if (!waitedForLoad && original.Current is WaitForSecondsRealtime)
                    {
                        yield return WaitForBothMaps(game, session, oldMap, number);
                        waitedForLoad = true;
                    }
                    else
                    {
                        yield return original.Current;
                    }
                }
                if (!IsRematchActive(game, session, number))
                {
                    yield break;
                }
                GameManager.instance.battleOngoing = false;
                // Example: elapsed 100.0 s gives a deadline of 130.0 s.
                double battleDeadline = _clock.Elapsed.TotalSeconds + RematchMapWait.TimeoutSeconds;
                while (IsRematchActive(game, session, number) && !PlayersAndMapEntered())
                {
                    if (_clock.Elapsed.TotalSeconds >= battleDeadline)
                    {
                        FailRematch(session, number, "player_readiness_timeout");
                        yield break;
                    }
                    yield return null;
                }
                if (IsRematchActive(game, session, number))
                {
                    GameManager.instance.battleOngoing = true;
                    WriteTrace("rematch_battle_ready", "cards_finished;map_entered;players_spawned");
                }
            }
            finally
            {
                (original as IDisposable)?.Dispose();
                // Clears the flag only if no newer rematch has replaced this one, so an old
                // coroutine cannot unblock a newer preparation.
                if (_rematchSession == session && _rematchProtocol.Number == number)
                {
                    _rematchPreparing = false;
                }
            }
        }

        /// <summary>
        /// Each frame, a local map state exists only once a new map differs from the old one, the
        /// old scene is unloaded, and the new one is loaded with a Map and a level id of 0 or more.
        /// If the rematch stops being active, the loop ends and the rematch fails as cancelled.
        /// </summary>
        private IEnumerator WaitForBothMaps(GM_ArmsRace game, object session, MapWrapper oldMap, int number)
        {
            RematchMapWait wait = new RematchMapWait(_clock.Elapsed.TotalSeconds);
            while (IsRematchActive(game, session, number))
            {
                string localMap = null;
                MapWrapper current = MapManager.instance?.currentMap;
                int levelID = MapManager.instance?.currentLevelID ?? -1;
                if (current != null && current != oldMap &&
                    (oldMap == null || !oldMap.Scene.isLoaded) &&
                    current.Scene.isLoaded && current.Map != null && levelID >= 0)
                {
                    // Example: lobby cycle 4, rematch 2, level 7 gives "4:2:7".
                    localMap = _rematchProtocol.MapState(levelID);
                }
                List<object> peerMaps = new List<object>();
                if (!_offlineRematch)
                {
                    // Includes the local player, so the local state must come back through the
                    // room properties before a match counts.
                    foreach (Photon.Realtime.Player peer in PhotonNetwork.CurrentRoom.Players.Values)
                    {
                        peer.CustomProperties.TryGetValue(RematchProtocol.ReadyKey, out object state);
                        peerMaps.Add(state);
                    }
                }
                RematchMapStatus status = wait.Poll(
                    _clock.Elapsed.TotalSeconds, localMap, _offlineRematch, peerMaps, out bool publish);
                if (status == RematchMapStatus.TimedOut)
                {
                    FailRematch(session, number, "map_readiness_timeout");
                    yield break;
                }
                // Poll allows this at most once per second while waiting.
                if (publish)
                {
                    Hashtable properties = new Hashtable();
                    properties.Add(RematchProtocol.ReadyKey, localMap);
                    bool queued = PhotonNetwork.LocalPlayer.SetCustomProperties(properties);
                    WriteTrace("rematch_ready_publish", "state=" + localMap + ";queued=" + queued);
                }
                if (status == RematchMapStatus.Ready)
                {
                    WriteTrace("rematch_map_ready", _offlineRematch ? "local_map_loaded" : "both_clients_loaded_matching_map");
                    yield break;
                }
                yield return null;
            }
            FailRematch(session, number, "map_readiness_cancelled");
        }

        /// <summary>
        /// A rematch stays active only while its token and number are current, the game is enabled,
        /// the mode and room are unchanged, and both peers still support the protocol.
        /// </summary>
        private bool IsRematchActive(GM_ArmsRace game, object session, int number)
        {
            return _rematchSession == session && _rematchProtocol.Number == number &&
                   game != null && game.isActiveAndEnabled &&
                   _offlineRematch == PhotonNetwork.OfflineMode &&
                   _rematchRoom == PhotonNetwork.CurrentRoom && CanSynchronizeRematch();
        }

        /// <summary>
        /// Calls for a stale session or number are ignored. Otherwise the rematch is cancelled and
        /// the network is restarted if a handler exists, else the game goes to the menu.
        /// </summary>
        private void FailRematch(object session, int number, string reason)
        {
            if (_rematchSession != session || _rematchProtocol.Number != number)
            {
                return;
            }
            WriteTrace("rematch_failed", reason);
            Logger.LogWarning("Rematch stopped: " + reason + ". Returning to the menu.");
            if (GameManager.instance != null)
            {
                GameManager.instance.battleOngoing = false;
            }
            CancelRematch();
            if (NetworkConnectionHandler.instance != null)
            {
                NetworkConnectionHandler.instance.NetworkRestart();
                return;
            }
            GameManager.instance?.GoToMenu();
        }

        /// <summary>
        /// True only when the current map has been entered and exactly two players exist, each with
        /// data, playing and alive.
        /// </summary>
        private static bool PlayersAndMapEntered()
        {
            Map map = MapManager.instance?.currentMap?.Map;
            List<Player> players = PlayerManager.instance?.players;
            if (map == null || !map.hasEntered || players == null || players.Count != 2)
            {
                return false;
            }
            foreach (Player player in players)
            {
                if (player == null || player.data == null || !player.data.isPlaying || player.data.dead)
                {
                    return false;
                }
            }
            return true;
        }
    }

    internal sealed class BugfixesRoomCallbacks : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Resets rematch state for the new room, advertises the protocol version and clears any
        /// ready state left in the local player's properties.
        /// </summary>
        public override void OnJoinedRoom()
        {
            Plugin.ResetRoomRematch();
            Hashtable protocol = new Hashtable();
            protocol.Add(RematchProtocol.CapabilityKey, RematchProtocol.Version);
            protocol.Add(RematchProtocol.ReadyKey, null);
            PhotonNetwork.LocalPlayer.SetCustomProperties(protocol);
        }

        public override void OnLeftRoom()
        {
            Plugin.ResetRoomRematch();
        }
    }

    internal enum RematchMapStatus { Waiting, Ready, TimedOut }

    /// <summary>
    /// Decides each frame whether the map wait is done, timed out or still waiting. The deadline is
    /// fixed when the wait is built, and the first publication is due at once.
    /// </summary>
    internal sealed class RematchMapWait
    {
        internal const double TimeoutSeconds = 30.0;
        private readonly double _deadline;
        private double _nextPublicationAt;

        internal RematchMapWait(double startedAt)
        {
            _deadline = startedAt + TimeoutSeconds;
            _nextPublicationAt = startedAt;
        }

        /// <summary>
        /// Example: a wait started at 10.0 times out at 40.0. A waiting poll at 10.2 publishes and
        /// sets the next publication to 11.2.
        /// </summary>
        internal RematchMapStatus Poll(
            double now, string localMap, bool offline, IReadOnlyCollection<object> peerStates, out bool publish)
        {
            publish = false;
            if (now >= _deadline)
            {
                return RematchMapStatus.TimedOut;
            }
            if (localMap == null)
            {
                return RematchMapStatus.Waiting;
            }
            if (offline)
            {
                return RematchMapStatus.Ready;
            }
            // Online, the wait needs exactly two states, both strings equal to the local map
            // state; a null or wrongly typed state keeps it waiting.
            bool matched = peerStates.Count == 2;
            foreach (object peerState in peerStates)
            {
                if (!(peerState is string peerLevel && peerLevel == localMap))
                {
                    matched = false;
                }
            }
            if (matched)
            {
                return RematchMapStatus.Ready;
            }
            if (now >= _nextPublicationAt)
            {
                publish = true;
                _nextPublicationAt = now + 1.0;
            }
            return RematchMapStatus.Waiting;
        }
    }

    /// <summary>
    /// Holds the room property keys, the protocol version and the per-room counters that make up
    /// each published map state.
    /// </summary>
    internal sealed class RematchProtocol
    {
        internal const string CapabilityKey = "bugfixes_rematch_protocol";
        internal const string ReadyKey = "bugfixes_rematch_map";
        internal const int Version = 2;

        internal int? LobbyCycle { get; private set; }
        internal int Number { get; private set; }

        internal void BeginRoom()
        {
            LobbyCycle = null;
            Number = 0;
        }

        /// <summary>
        /// Rejects negative or non-increasing cycles without changing state.
        /// </summary>
        internal bool EnterLobbyCycle(int cycle)
        {
            if (cycle < 0 || LobbyCycle.HasValue && cycle <= LobbyCycle.Value)
            {
                return false;
            }
            LobbyCycle = cycle;
            Number = 0;
            return true;
        }

        internal void NextRematch()
        {
            Number++;
        }

        /// <summary>
        /// Without a lobby cycle the prefix is omitted, for example rematch 2 on level 7 gives
        /// "2:7".
        /// </summary>
        internal string MapState(int level)
        {
            return (LobbyCycle.HasValue
                       ? LobbyCycle.Value.ToString(CultureInfo.InvariantCulture) + ":"
                       : string.Empty)
                   + Number.ToString(CultureInfo.InvariantCulture) + ":"
                   + level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Online, synchronization requires exactly two entries, each a boxed int equal to Version.
        /// </summary>
        internal static bool CanSynchronize(bool offline, IReadOnlyCollection<object> versions)
        {
            if (offline)
            {
                return true;
            }
            if (versions.Count != 2)
            {
                return false;
            }
            foreach (object version in versions)
            {
                if (!(version is int protocol && protocol == Version))
                {
                    return false;
                }
            }
            return true;
        }
    }

    internal static class SandboxFontSmoke
    {
        /// <summary>
        /// Opens the sandbox and types a sample into the console input twice. Each time it checks
        /// that every rendered glyph's code point matches the input, then places a catalog card
        /// name in the field, closes the console and checks that the original font is back. It
        /// quits with 0 on success or 2 at the first failure.
        /// </summary>
        internal static IEnumerator Run(Plugin plugin, int holdSeconds)
        {
            while (ListMenu.instance == null || !ListMenu.instance.IsInitialized)
            {
                yield return null;
            }
            MainMenuHandler.instance.PlaySandbox();
            DevConsole console = UnityEngine.Object.FindObjectOfType<DevConsole>();
            if (console == null || GM_Test.instance == null || !GM_Test.instance.gameObject.activeSelf)
            {
                plugin.WriteTrace("sandbox_font_smoke_failed", "sandbox or its input not found");
                Application.Quit(2);
                yield break;
            }
            TMP_InputField field = console.inputField;
            TMP_FontAsset originalFont = field.textComponent.font;
            const string expected = "Ёё Фрост Щит Яя ROUNDS 123";
            for (int attempt = 0; attempt < 2; attempt++)
            {
                console.ToggleConsole();
                yield return null;
                field.SetTextWithoutNotify(expected);
                field.ForceLabelUpdate();
                field.textComponent.ForceMeshUpdate();
                TMP_TextInfo info = field.textComponent.textInfo;
                bool rendered = field.text == expected && field.gameObject.activeInHierarchy &&
                                info.characterCount >= expected.Length;
                // Compares index by index after first requiring at least as many rendered
                // characters as input characters.
                for (int i = 0; rendered && i < expected.Length; i++)
                {
                    rendered = info.characterInfo[i].textElement?.unicode == expected[i];
                }
                // The optional hold applies only to the first successful attempt.
                if (rendered && attempt == 0 && holdSeconds > 0)
                {
                    yield return new WaitForSecondsRealtime(holdSeconds);
                }
                field.SetTextWithoutNotify(string.Empty);
                if (rendered)
                {
                    // Uses the first card in the catalog that has a non-empty name.
                    CardInfo exactCatalogCard = Array.Find(
                        CardChoice.instance.cards,
                        item => item != null && !string.IsNullOrEmpty(item.CardName));
                    if (exactCatalogCard != null)
                    {
                        field.SetTextWithoutNotify(exactCatalogCard.CardName);
                    }
                    else
                    {
                        rendered = false;
                    }
                }
                if (!rendered)
                {
                    plugin.WriteTrace("sandbox_font_smoke_failed", "rendered glyph codes or card catalog mismatch");
                    Application.Quit(2);
                    yield break;
                }
                console.ToggleConsole();
                if (field.textComponent.font != originalFont)
                {
                    plugin.WriteTrace("sandbox_font_smoke_failed", "original font was not restored");
                    Application.Quit(2);
                    yield break;
                }
            }
            plugin.WriteTrace("sandbox_font_smoke_complete", "cyrillic_latin_digits_match_input_on_two_opens");
            Application.Quit(0);
        }
    }
}
