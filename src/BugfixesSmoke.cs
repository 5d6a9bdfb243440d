/*
 * Runs an automated offline two-player match to check that the join and face menus stay closed,
 * that card picks and held fire behave as expected, and that accepting a rematch loads one map
 * into a stable battle. Progress is written as trace events through the plugin, and the game quits
 * with code 2 on any failure or 0 on success. Install patches account writes to do nothing and
 * hooks game over, the rematch prompt, map loads and card offers. Start joins and readies two
 * players, and Update then drives picks, kills and checks each frame. The Harmony hooks find this
 * component through Plugin.Instance and share its fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RoundsBugfixes.Plugin
{
    internal sealed class BugfixesSmoke : MonoBehaviour
    {
        /// <summary>
        /// The initial match offers this card first; after a rematch is requested, SPRAY is offered
        /// instead.
        /// </summary>
        private const string DemonicPact = "Demonic pact";
        private const string Spray = "SPRAY";
        private Plugin _plugin;
        private CharacterSelectionInstance[] _selectors = Array.Empty<CharacterSelectionInstance>();
        /// <summary>
        /// _finished stops Update after a failure, or once the rematch stability check has taken
        /// over.
        /// </summary>
        private bool _matchEnded, _rematchRequested, _finished;
        /// <summary>
        /// Counted only after the first match ends, so a clean rematch leaves it at exactly 1.
        /// </summary>
        private int _rematchMapLoads;
        /// <summary>
        /// _lastDamage paces the forced kills; _started anchors the 300 second timeout.
        /// </summary>
        private float _lastDamage, _started;
        private bool _initialMenuVerified, _rematchMenuVerified;
        private bool _initialScreenshotRequested, _initialScreenshotComplete;
        /// <summary>
        /// Reads and writes the private currentAmmo field of a GunAmmo instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<GunAmmo, int> CurrentAmmo = AccessTools.FieldRefAccess<GunAmmo, int>("currentAmmo");
        private readonly FieldInfo _cards = AccessTools.Field(typeof(CardChoice), "spawnedCards");
        private readonly FieldInfo _pickingAnimation = AccessTools.Field(typeof(CardChoice), "isPlaying");

        /// <summary>
        /// Throws if either account type cannot be found, so the test never runs with achievement
        /// or stat writes left live.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            var platform = AccessTools.TypeByName("FriendlyFoe.Platform.PlatformManager");
            var steam = AccessTools.TypeByName("Steamworks.SteamUserStats");
            if (platform == null || steam == null)
            {
                throw new InvalidOperationException("Cannot suppress account writes for the local smoke test.");
            }
            // Each method gets a prefix that returns false, which makes Harmony skip the original
            // call.
            foreach (var method in new[] { "UnlockAchievement", "ProgressAchievement", "ClearAchievementsProgress" })
            {
                harmony.Patch(
                    AccessTools.Method(platform, method),
                    prefix: new HarmonyMethod(typeof(BugfixesSmoke), nameof(SuppressStats)));
            }
            var steamMethods = new[]
            {
                "SetAchievement", "SetStat", "UpdateAvgRateStat", "ClearAchievement",
                "ResetAllStats", "StoreStats", "IndicateAchievementProgress",
            };
            // Only public static methods that return bool and whose name is in the list are
            // patched, so every such overload of a listed name is covered.
            foreach (var method in steam.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                if (method.ReturnType == typeof(bool) && Array.IndexOf(steamMethods, method.Name) >= 0)
                {
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(BugfixesSmoke), nameof(SuppressSteamWrite)));
                }
            }
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), "GameOver"),
                postfix: new HarmonyMethod(typeof(BugfixesSmoke), nameof(OnGameOver)));
            harmony.Patch(AccessTools.Method(typeof(GM_ArmsRace), "GameOverRematch"),
                postfix: new HarmonyMethod(typeof(BugfixesSmoke), nameof(OnRematchPrompt)));
            harmony.Patch(AccessTools.Method(typeof(MapManager), "RPCA_LoadLevel"),
                prefix: new HarmonyMethod(typeof(BugfixesSmoke), nameof(OnMapLoad)));
            harmony.Patch(AccessTools.Method(typeof(CardChoice), "GetRandomCard"),
                postfix: new HarmonyMethod(typeof(BugfixesSmoke), nameof(OfferTestCardFirst)));
        }

        /// <summary>
        /// Postfix on card generation. It replaces the result only while no card has been spawned
        /// for the current pick, so just the first offered card is forced. Example: during the
        /// rematch the first card becomes SPRAY. If no card has the wanted name, the random result
        /// stays.
        /// </summary>
        private static void OfferTestCardFirst(CardChoice __instance, List<GameObject> ___spawnedCards, ref GameObject __result)
        {
            var smoke = Plugin.Instance?.GetComponent<BugfixesSmoke>();
            if (smoke == null || ___spawnedCards.Count != 0) return;
            var name = smoke._rematchRequested ? Spray : DemonicPact;
            var card = Array.Find(__instance.cards, candidate => candidate.name == name);
            if (card != null) __result = card.gameObject;
        }

        private static bool SuppressStats() => false;

        /// <summary>
        /// Sets the return value to false so callers see the write as not done, and returning false
        /// skips the original.
        /// </summary>
        private static bool SuppressSteamWrite(ref bool __result)
        {
            __result = false;
            return false;
        }

        /// <summary>
        /// Order matters here. It waits for the main menu to be ready, starts local multiplayer,
        /// and waits until the arms race mode is active offline. It then creates two players one
        /// frame apart and requires both selectors to hold an active player before readying them. A
        /// frame after ReadyUp, the character menu must be closed.
        /// </summary>
        private IEnumerator Start()
        {
            _plugin = GetComponent<Plugin>();
            _started = Time.realtimeSinceStartup;
            AudioListener.volume = 0f;
            while (MainMenuHandler.instance == null || ListMenu.instance == null || !ListMenu.instance.IsInitialized) yield return null;
            MainMenuHandler.instance.PlayLocalMultiplayer();
            yield return new WaitForSecondsRealtime(0.5f);
            while (GM_ArmsRace.instance == null || !GM_ArmsRace.instance.isActiveAndEnabled || !PhotonNetwork.OfflineMode) yield return null;
            PlayerAssigner.instance.CreatePlayer(null, false);
            yield return null;
            PlayerAssigner.instance.CreatePlayer(null, false);
            yield return null;
            // Anything other than exactly two players ends the test before the selectors are
            // touched.
            if (PlayerManager.instance.players.Count != 2) { Fail("local_players_not_created"); yield break; }
            _selectors = MainMenuHandler.instance.CharacterSelect.GetComponentsInChildren<CharacterSelectionInstance>();
            if (_selectors.Length != 2 || Array.Exists(_selectors, selector => selector.currentPlayer == null || !selector.gameObject.activeInHierarchy))
            {
                Fail($"local_character_select_not_ready_for_both_players;selectors={_selectors.Length};joined={Array.FindAll(_selectors, selector => selector.currentPlayer != null).Length}");
                yield break;
            }
            foreach (var selector in _selectors) selector.ReadyUp();
            yield return null;
            if (!CharacterMenuClosed()) { Fail("character_select_still_visible_after_ready"); yield break; }
            _plugin.WriteTrace("bugfixes_local_started", "offline;two_local_players;normal_rules;stat_writes_suppressed");
        }

        /// <summary>
        /// Every frame, the checks run in a set order: timeout, menus during play, auto-picking,
        /// and then battle-only steps.
        /// </summary>
        private void Update()
        {
            if (_plugin == null || _finished) return;
            if (Time.realtimeSinceStartup - _started > 300f) { Fail("timeout"); return; }
            var game = GM_ArmsRace.instance;
            var players = PlayerManager.instance;
            if (game == null || players == null || !game.isActiveAndEnabled) return;
            // While a game is playing, the join and face menus must stay hidden on every frame;
            // each stage is traced once.
            if (GameManager.instance.isPlaying)
            {
                if (!CharacterMenuClosed()) { Fail("join_or_face_selection_visible_during_match"); return; }
                if (!_rematchRequested && !_initialMenuVerified)
                {
                    _initialMenuVerified = true;
                    _plugin.WriteTrace("bugfixes_local_menu_closed", "stage=initial;normal_ready_path;no_join_or_face_selection");
                }
                if (_rematchRequested && !_rematchMenuVerified)
                {
                    _rematchMenuVerified = true;
                    _plugin.WriteTrace("bugfixes_local_menu_closed", "stage=rematch;no_join_or_face_selection");
                }
            }
            var cardChoice = CardChoice.instance;
            // A pick is made only once a valid picker is set and the picking animation has
            // finished.
            if (cardChoice != null && cardChoice.IsPicking && cardChoice.pickrID >= 0 && !(bool)_pickingAnimation.GetValue(cardChoice))
            {
                if (_rematchRequested && !PromptClosed()) { Fail("rematch_prompt_visible_during_pick"); return; }
                var cards = (List<GameObject>)_cards.GetValue(cardChoice);
                if (cards.Count > 0)
                {
                    _plugin.WriteTrace("bugfixes_local_card_picked", "player=" + cardChoice.pickrID);
                    // Takes the first spawned card, which the postfix made the test card, and
                    // clears pickrID so the same pick is not repeated on the next frame.
                    cardChoice.Pick(cards[0], false);
                    cardChoice.pickrID = -1;
                }
            }
            if (GameManager.instance == null || !GameManager.instance.battleOngoing) return;
            // The first battle frame starts the screenshot and held-fire check once. Nothing
            // further happens until that check sets _initialScreenshotComplete.
            if (!_initialScreenshotRequested)
            {
                _initialScreenshotRequested = true;
                StartCoroutine(CaptureBattle("initial"));
                return;
            }
            if (!_initialScreenshotComplete) return;
            // The first battle frame after the rematch hands off to CheckStableRematch, and
            // _finished stops Update from running again.
            if (_rematchRequested)
            {
                _finished = true;
                StartCoroutine(CheckStableRematch(game));
                return;
            }
            // Kills happen at most once every 2 seconds and stop once the match has ended.
            if (_matchEnded || Time.realtimeSinceStartup - _lastDamage < 2f) return;
            var loser = players.players.Find(player => player.TeamID == 1);
            var winner = players.players.Find(player => player.TeamID == 0);
            if (loser == null || winner == null || loser.data.dead || !loser.data.isPlaying) return;
            _lastDamage = Time.realtimeSinceStartup;
            // Very large damage from the team 0 player kills the team 1 player, so team 0 wins
            // every round.
            loser.data.healthHandler.CallTakeDamage(new Vector2(0f, 1000000000f), loser.transform.position, null, winner);
        }

        private static void OnGameOver(GM_ArmsRace __instance, int winningTeamID)
        {
            var smoke = Plugin.Instance?.GetComponent<BugfixesSmoke>();
            if (smoke == null) return;
            // Because team 1 is killed every round, the match must end with team 0 winning 5 of 5
            // rounds. Any other result fails.
            if (__instance.roundsToWinGame != 5 || winningTeamID != 0 || __instance.p1Rounds != 5)
            {
                smoke.Fail("unexpected_match_result");
                return;
            }
            smoke._matchEnded = true;
            smoke._plugin.WriteTrace("bugfixes_local_match_complete", "winner=0;rounds=5:" + __instance.p2Rounds);
        }

        private static void OnRematchPrompt()
        {
            var smoke = Plugin.Instance?.GetComponent<BugfixesSmoke>();
            // Reacts only after GameOver has recorded a valid match end.
            if (smoke != null && smoke._matchEnded) smoke.StartCoroutine(smoke.AcceptRematch());
        }

        private IEnumerator AcceptRematch()
        {
            // Gives the prompt 0.75 real seconds to open before it is checked.
            yield return new WaitForSecondsRealtime(0.75f);
            var popup = UIHandler.instance.popUpHandler;
            if (!popup.isPicking) { Fail("rematch_prompt_not_open"); yield break; }
            // Set before answering, so the card postfix and Update already treat the next picks as
            // the rematch stage.
            _rematchRequested = true;
            // Selects Yes and finishes the private prompt logic through reflection, as a click on
            // Yes would. The prompt must be closed in the same frame.
            AccessTools.Field(typeof(PopUpHandler), "currentYesNo").SetValue(popup, PopUpHandler.YesNo.Yes);
            AccessTools.Method(typeof(PopUpHandler), "DonePicking").Invoke(popup, null);
            if (!PromptClosed()) Fail("rematch_prompt_not_closed");
        }

        private static void OnMapLoad()
        {
            var smoke = Plugin.Instance?.GetComponent<BugfixesSmoke>();
            if (smoke != null && smoke._matchEnded) smoke._rematchMapLoads++;
        }

        /// <summary>
        /// Captures and checks the rematch battle first. For the next 3 seconds, every frame must
        /// then show the same loaded and entered map, two living players, closed prompt and menus,
        /// zeroed points and rounds, and exactly one rematch map load. A single bad frame fails the
        /// test; otherwise success is traced and the game quits with 0.
        /// </summary>
        private IEnumerator CheckStableRematch(GM_ArmsRace game)
        {
            yield return CaptureBattle("rematch");
            var map = MapManager.instance.currentMap;
            var deadline = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < deadline)
            {
                var players = PlayerManager.instance.players;
                if (!(GameManager.instance.battleOngoing && MapManager.instance.currentMap == map && map != null &&
                    map.Scene.isLoaded && map.Map != null && map.Map.hasEntered &&
                    players.Count == 2 && !players.Exists(player => player.data.dead || !player.data.isPlaying) &&
                    PromptClosed() && CharacterMenuClosed() &&
                    game.p1Points == 0 && game.p2Points == 0 && game.p1Rounds == 0 && game.p2Rounds == 0 &&
                    _rematchMapLoads == 1))
                {
                    Fail("rematch_not_stable;map_loads=" + _rematchMapLoads);
                    yield break;
                }
                yield return null;
            }
            _plugin.WriteTrace("bugfixes_local_smoke_complete", "offline_match;normal_ready_ui;no_join_or_face_selection;card_picks;prompt_closed;one_rematch_map_load;stable_battle");
            Application.Quit(0);
        }

        /// <summary>
        /// The prompt counts as closed only if it is not picking, neither answer part is looping,
        /// and neither part has visible particles.
        /// </summary>
        private static bool PromptClosed()
        {
            var popup = UIHandler.instance.popUpHandler;
            return !popup.isPicking && !popup.yesPart.loop && !popup.noPart.loop &&
                !VisibleParticles(popup.yesPart) && !VisibleParticles(popup.noPart);
        }

        /// <summary>
        /// Returns false if the menu is missing or open, or if there are not exactly two selectors.
        /// Each selector, its join and ready objects, and its first child must all be inactive.
        /// </summary>
        private bool CharacterMenuClosed()
        {
            var menu = MainMenuHandler.instance;
            if (menu == null || menu.isOpen || menu.CharacterSelect.IsOpen || _selectors.Length != 2) return false;
            foreach (var selector in _selectors)
            {
                if (selector.gameObject.activeInHierarchy || selector.joinObj.activeInHierarchy ||
                    selector.getReadyObj.activeInHierarchy || selector.transform.GetChild(0).gameObject.activeInHierarchy)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The instance methods act as the card predicate and as the shot handler, so the same
        /// delegate can be unsubscribed later.
        /// </summary>
        private sealed class HeldFireState
        {
            public string card;
            public int projectiles;
            internal bool IsTestCard(CardInfo picked) => picked.name == card;
            internal void CountProjectile(GameObject projectile) => projectiles++;
        }

        /// <summary>
        /// Fires one held press with the team 0 player. With Demonic pact, it expects one
        /// projectile and no reload. With SPRAY in the rematch, it expects the whole magazine and a
        /// reload. Example: a 3 round magazine gives 1 shot with 2 left initially, or 3 shots with
        /// 0 left and reloading in the rematch.
        /// </summary>
        private IEnumerator CheckHeldFire(string stage)
        {
            var state = new HeldFireState();
            var first = PlayerManager.instance.players.Find(candidate => candidate.TeamID == 0);
            var second = PlayerManager.instance.players.Find(candidate => candidate.TeamID == 1);
            var rematch = stage == "rematch";
            state.card = rematch ? Spray : DemonicPact;
            var weapon = first.data.weaponHandler;
            var gun = weapon.gun;
            var ammo = gun.GetComponentInChildren<GunAmmo>();
            var oldAmmo = CurrentAmmo(ammo);

            // The test card must be held, the magazine full with at least 2 rounds, and the gun
            // ready, not reloading and not overheated.
            if (!first.data.currentCards.Exists(state.IsTestCard) || oldAmmo != ammo.maxAmmo || oldAmmo < 2 ||
                !gun.IsReady(0f) || gun.isReloading || weapon.isOverHeated)
            {
                Fail($"held_fire_setup_failed;stage={stage};ammo={oldAmmo}/{ammo.maxAmmo}");
                yield break;
            }

            var input = first.GetComponent<GeneralInput>();
            // The player's input values are saved here and restored in the finally block.
            var oldInput = (
                input.controlledElseWhere, input.aimDirection, input.shootIsPressed, input.shootWasPressed, input.shootWasReleased
            );
            state.projectiles = 0;
            gun.ShootPojectileAction += state.CountProjectile;
            try
            {
                input.controlledElseWhere = true;
                // Aims upward and horizontally away from the other player.
                input.aimDirection = new Vector3(Mathf.Sign(first.transform.position.x - second.transform.position.x), 1f, 0f).normalized;
                // One idle frame first, so the press that follows registers as new.
                input.shootIsPressed = input.shootWasPressed = input.shootWasReleased = false;
                yield return null;

                // The press flag lasts one frame while the shot stays held. The loop waits until a
                // reload starts or 2 seconds pass.
                input.shootIsPressed = input.shootWasPressed = true;
                input.shootWasReleased = false;
                var heldDeadline = Time.realtimeSinceStartup + 2f;
                yield return null;
                input.shootWasPressed = false;
                while (!gun.isReloading && Time.realtimeSinceStartup < heldDeadline) yield return null;

                var remaining = CurrentAmmo(ammo);
                var expected = rematch ? oldAmmo : 1;
                var detail = $"stage={stage};card={state.card};presses=1;magazine={oldAmmo};projectiles={state.projectiles};ammo_remaining={remaining};reloading={gun.isReloading}";
                if (state.projectiles != expected || remaining != oldAmmo - expected || gun.isReloading != rematch)
                {
                    Fail("unexpected_held_fire;" + detail);
                    yield break;
                }
                _plugin.WriteTrace("bugfixes_local_held_fire_checked", detail);
                // Only the initial stage releases Update to continue with the kills.
                if (!rematch) _initialScreenshotComplete = true;
            }
            finally
            {
                // Runs on success and on the failure yield break, detaching the counter and
                // putting player input back.
                gun.ShootPojectileAction -= state.CountProjectile;
                input.controlledElseWhere = oldInput.controlledElseWhere;
                input.aimDirection = oldInput.aimDirection;
                input.shootIsPressed = oldInput.shootIsPressed;
                input.shootWasPressed = oldInput.shootWasPressed;
                input.shootWasReleased = oldInput.shootWasReleased;
            }
        }

        /// <summary>
        /// Waits up to 10 seconds for the map to be entered, then another 1.5 seconds. It saves
        /// local-&lt;stage&gt;.png next to the trace file and waits up to 5 seconds for a non-empty
        /// file. It then runs the held-fire check for the same stage.
        /// </summary>
        private IEnumerator CaptureBattle(string stage)
        {
            var enteredDeadline = Time.realtimeSinceStartup + 10f;
            while (MapManager.instance?.currentMap?.Map?.hasEntered != true && Time.realtimeSinceStartup < enteredDeadline) yield return null;
            if (MapManager.instance?.currentMap?.Map?.hasEntered != true) { Fail("framebuffer_map_not_entered;stage=" + stage); yield break; }
            yield return new WaitForSecondsRealtime(1.5f);
            var captureMethod = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")?.GetMethod("CaptureScreenshot", new[] { typeof(string), typeof(int) });
            string tracePath = null;
            // If the trace argument appears more than once, the last one is used.
            foreach (var argument in Environment.GetCommandLineArgs())
            {
                if (argument.StartsWith("--rounds-bugfixes-trace=", StringComparison.Ordinal))
                    tracePath = argument.Substring("--rounds-bugfixes-trace=".Length);
            }
            if (captureMethod == null || tracePath == null) { Fail("framebuffer_capture_unavailable"); yield break; }
            var output = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(tracePath)), "local-" + stage + ".png");
            captureMethod.Invoke(null, new object[] { output, 1 });
            var deadline = Time.realtimeSinceStartup + 5f;
            while ((!File.Exists(output) || new FileInfo(output).Length == 0) && Time.realtimeSinceStartup < deadline) yield return null;
            if (!File.Exists(output) || new FileInfo(output).Length == 0) { Fail("framebuffer_capture_missing;stage=" + stage); yield break; }
            _plugin.WriteTrace("bugfixes_local_screenshot", "stage=" + stage + ";path=" + output);
            yield return CheckHeldFire(stage);
        }

        /// <summary>
        /// True if any child of the emitter's first child is active; an emitter with no children
        /// counts as not visible.
        /// </summary>
        private static bool VisibleParticles(GeneralParticleSystem emitter)
        {
            if (emitter.transform.childCount == 0) return false;
            foreach (Transform particle in emitter.transform.GetChild(0))
                if (particle.gameObject.activeInHierarchy) return true;
            return false;
        }

        /// <summary>
        /// Marks the test finished so Update stops, traces the reason, and quits with exit code 2.
        /// </summary>
        private void Fail(string detail)
        {
            _finished = true;
            _plugin.WriteTrace("bugfixes_local_smoke_failed", detail);
            Application.Quit(2);
        }
    }
}
