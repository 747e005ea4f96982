/*
 * Checks where world-space reticles and the aim line land in VR. Hold sets up a HUD canvas with a
 * ReticleManager and a local player holding an item, then starts VR. Frame sets the aiming flag
 * and runs one engine frame. Walls are placed ahead of the eye, and reticle positions are compared
 * with points along +z. Some tests add Harmony prefixes that throw, or replace static game state,
 * and undo them in finally blocks, because later tests in the shared collection see the same
 * statics.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using SBGVR.Hud;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using Xunit;
using Object = UnityEngine.Object;

namespace SBGVR.Tests
{
    [Collection("Game")]
    public class ReticleTests
    {
        /// <summary>
        /// Expected points are measured from here; walls and the body cube are centred at this
        /// height.
        /// </summary>
        private static readonly Vector3 Eye = new Vector3(0f, 1.7f, 0f);
        private ReticleManager _manager;
        private PlayerInfo _player;

        /// <summary>
        /// The line renderer is private to AimLine and is reached through AfterGameLayout.Line by
        /// reflection.
        /// </summary>
        private static LineRenderer Line => (LineRenderer)AccessTools.Field(typeof(AimLine), "_line").GetValue(AfterGameLayout.Line);

        // In VR: a HUD canvas with the reticle manager, and the local player at the origin facing +z, holding `item`
        // (not yet aimed), with a hand and its own body a metre in front of the eye.
        private void Hold(ItemType item)
        {
            Host.Start();
            ((HashSet<ItemType>)AccessTools.Field(typeof(GameAimPoint), "LoggedWeapons").GetValue(null)).Clear();
            var hud = new GameObject("HUD", typeof(RectTransform)).AddComponent<GameplayScreenspaceUiCanvas>();
            _manager = new GameObject("Reticles", typeof(RectTransform)).AddComponent<ReticleManager>();
            _manager.transform.SetParent(hud.transform, false);
            var go = new GameObject("Player");
            go.AddComponent<NetworkIdentity>().isLocalPlayer = true;
            _player = go.AddComponent<PlayerInfo>();
            _player.NetworkedEquippedItem = item;
            go.AddComponent<PlayerInventory>();
            new GameObject("Hand").AddComponent<EquipmentSwitcher>().transform.SetParent(go.transform, false);
            // The hand is child 0 and the cube added next is child 1, so the order of the
            // SetParent calls fixes these indices.
            go.transform.GetChild(0).localPosition = new Vector3(0.3f, 1.2f, 0.3f);
            // The player's own body sits one metre ahead; a reticle at a wall's distance shows the
            // aim ray went past it.
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(go.transform, false);
            go.transform.GetChild(1).localPosition = new Vector3(0f, 1.7f, 1f);
            Host.StartVr();
        }

        // One frame with the player aiming or not; a reticle shown after a frame without snaps to its place.
        private void Frame(bool aim = true, float dt = 1f / 90f)
        {
            // Tests call Frame(false) before Frame() so the reticle snaps to its new place instead
            // of gliding there.
            _player.Inventory.IsAimingItem = aim;
            EngineLoop.RunFrame(dt);
        }

        /// <summary>
        /// Looks up a private Reticle field of the manager by its name.
        /// </summary>
        private Transform R(string field) => AccessTools.FieldRefAccess<ReticleManager, Reticle>(field)(_manager).transform;

        // A wide wall whose near face is `z` metres ahead of the eye.
        private static GameObject Wall(float z, int layer = 0)
        {
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // A cube one metre deep, centred at z + 0.5, has its near face at z.
            wall.transform.position = new Vector3(0f, 1.7f, z + 0.5f);
            wall.transform.localScale = new Vector3(20f, 20f, 1f);
            wall.layer = layer;
            return wall;
        }

        /// <summary>
        /// Positions must agree within 2 mm.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.002f, $"expected {expected}, got {actual}");

        private static Vector3 Ahead(float metres) => Eye + Vector3.forward * metres;

        /// <summary>
        /// A PostPostLateBUpdate callback that plays the part of the game's HUD layout code.
        /// </summary>
        private sealed class OnLayout(Action act) : IPostPostLateBUpdateCallback
        {
            public void OnPostPostLateBUpdate() => act();
        }

        /// <summary>
        /// Used as Harmony prefixes; they throw, so the patched method body never runs.
        /// </summary>
        private static bool Refuse() => throw new InvalidOperationException("refused");

        private static bool Missing() => throw new MissingMethodException("PlayerInventory", "GetFirearmAimPoint");

        [Fact]
        public void ReticlesAndLineArePlacedAfterTheGamesHudCallbacks()
        {
            Hold(ItemType.None);
            Assert.Contains(Host.LoadLog, l => l.StartsWith("[Info:SBGVR] [diag] World-space reticles: placed after the game's HUD layout, last of "));
            Settings.AimLine.Value = true;
            Wall(10f);
            // Registered after the plugin's, so it runs before it, as the game's HUD callbacks do.
            Transform shown = R("freezeBombReticle");
            // The layout callback turns the reticle on during the frame, and the plugin, running
            // after it, must still place it on the wall 10 m ahead.
            var layout = new OnLayout(() => shown.gameObject.SetActive(true));
            BUpdate.RegisterCallback(layout, BUpdateLoopType.PostPostLateBUpdate);
            try
            {
                Frame(false);
                Near(Ahead(10f), shown.position);
                Assert.True(Line.enabled);
                // End width is 0.0018 per metre of distance from the eye: at 10 m, 0.018.
                Assert.Equal(0.0018f * 10f, Line.endWidth, 6);
                shown = R("flashCameraReticle");
                Frame(false);
                Near(Ahead(10f), shown.position);
                // The flash camera reticle is placed, but the aim line is off for it.
                Assert.False(Line.enabled);
            }
            finally { BUpdate.DeregisterCallback(layout, BUpdateLoopType.PostPostLateBUpdate); }
        }

        [Fact]
        public void WhereRegisteringFailsReticlesAndLineRunInLateUpdate()
        {
            Hold(ItemType.FreezeBomb);
            Settings.AimLine.Value = true;
            Wall(10f);
            // Takes the plugin's callback out of BUpdate's private list and clears the instance,
            // so Register behaves as on a first start.
            var list = (List<IPostPostLateBUpdateCallback>)AccessTools.Field(typeof(BUpdate), "postPostLateUpdateCallbacks").GetValue(null);
            var instance = AccessTools.Field(typeof(AfterGameLayout), "_instance");
            var registered = (IPostPostLateBUpdateCallback)instance.GetValue(null);
            int index = list.IndexOf(registered);
            var harmony = new Harmony("reticles.tests");
            list.RemoveAt(index);
            instance.SetValue(null, null);
            try
            {
                // Registration now throws, and the warning below quotes the exception's message,
                // "refused".
                harmony.Patch(AccessTools.Method(typeof(BUpdate), nameof(BUpdate.RegisterCallback)), new HarmonyMethod(typeof(ReticleTests), nameof(Refuse)));
                AfterGameLayout.Register();
                Assert.False(AfterGameLayout.Registered);
                Frame();
                Near(Ahead(10f), R("freezeBombReticle").position);
                Assert.True(Line.enabled);
            }
            finally
            {
                // Putting the callback back at the same index keeps the callback order that other
                // tests depend on.
                harmony.UnpatchAll(harmony.Id);
                instance.SetValue(null, registered);
                list.Insert(index, registered);
            }
            Assert.Contains(Host.Lines(), l => l.StartsWith("[Warning:SBGVR] World-space reticles: couldn't run after the game's HUD layout (refused); placed in LateUpdate instead"));
        }

        [Fact]
        public void ReticleSitsAtTheAimRaysHitPastThePlayerAndGlidesInLogSpace()
        {
            Hold(ItemType.FreezeBomb);
            var wall = Wall(10f);
            Frame();
            Transform reticle = R("freezeBombReticle");
            Near(Ahead(10f), reticle.position);
            Assert.True(reticle.GetComponent<WorldMarker>().AlwaysOnTop);
            wall.transform.position = new Vector3(0f, 1.7f, 40.5f);
            Frame(true, 0.05f);
            // The distance glides in log space by 1 − e^(−0.05/0.12) ≈ 0.341 of the way: ln 10 ≈
            // 2.303, ln 40 ≈ 3.689, so 2.303 + 0.341·1.386 ≈ 2.775, which gives about 16.0 m.
            Near(Ahead(Mathf.Exp(Mathf.Lerp(Mathf.Log(10f), Mathf.Log(40f), 1f - Mathf.Exp(-0.05f / 0.12f)))), reticle.position);
            Frame(false);
            // Once aiming stops, the reticle goes back under the manager, at zero local offset.
            Assert.Same(_manager.transform, reticle.parent);
            Assert.Equal(Vector3.zero, reticle.localPosition);
        }

        [Fact]
        public void AimDistanceIs50OnAMissAndClampedTo2And150()
        {
            Hold(ItemType.FreezeBomb);
            Frame();
            // With nothing hit, the reticle sits 50 m ahead.
            Near(Ahead(50f), R("freezeBombReticle").position);
            var wall = Wall(300f);
            Frame(false);
            Frame();
            // A hit at 300 m is clamped to 150 m.
            Near(Ahead(150f), R("freezeBombReticle").position);
            wall.transform.position = Ahead(0.8f);
            _manager.AimingDisallowed = true;
            Frame(false);
            Frame();
            // With aiming disallowed, the disallowed reticle is shown instead, and a hit closer
            // than 2 m is pushed out to 2 m.
            Near(Ahead(2f), AccessTools.FieldRefAccess<ReticleManager, GameObject>("disallowedReticle")(_manager).transform.position);
        }

        [Fact]
        public void GunReticleSitsAtTheGamesAimPointWithinTheWeaponsRange()
        {
            Hold(ItemType.ElephantGun);
            Wall(100f);
            Frame();
            Frame();
            // The wall at 100 m lies past the ElephantGun's 80 m range from the log, so the
            // reticle stops at 80 m.
            Near(Ahead(80f), R("elephantGunReticle").position);
            Wall(1.5f);
            Frame(false);
            Frame();
            // The wall at 1.5 m is closer than the 2 m floor.
            Near(Ahead(2f), R("elephantGunReticle").position);
            Assert.Single(Host.Lines(), l => l == "[Info:SBGVR] [diag] Gun crosshairs: the ElephantGun aims up to 80 m, layers 0xFFFFFFFB.");
        }

        [Fact]
        public void GunTurnedPast45DegreesAimsWithThePluginsOwnRayAndMask()
        {
            Hold(ItemType.RocketLauncher);
            LayerSettings layers = GameManager.LayerSettings;
            // The rocket mask excludes layers 2 and 8, which is 0xFFFFFEFB; the original settings
            // are put back in finally.
            GameManager.LayerSettings = new LayerSettings { RocketHittablesMask = ~(1 << 2 | 1 << 8) };
            try
            {
                var wall = Wall(20f, 8);
                Frame();
                // The game's mask skips the layer-8 wall, so the reticle sits at the 100 m range.
                Near(Ahead(100f), R("rocketLauncherReticle").position);
                // Turned, the plane through the muzzle meets the camera ray 2 m ahead: the near wall is behind it.
                _player.transform.rotation = Quaternion.Euler(0f, 60f, 0f);
                Wall(1.5f);
                Frame(false);
                Frame();
                // The plugin's own mask, 0xFFFFFFFB after turning, excludes only layer 2, so the
                // layer-8 wall at 20 m is hit.
                Near(Ahead(20f), R("rocketLauncherReticle").position);
                wall.layer = 2;
                Frame(false);
                Frame();
                // On layer 2 the wall is excluded by both masks, so the reticle goes back to the
                // full range.
                Near(Ahead(100f), R("rocketLauncherReticle").position);
            }
            finally { GameManager.LayerSettings = layers; }
            Assert.Contains("[Info:SBGVR] [diag] Gun crosshairs: the RocketLauncher aims up to 100 m, layers 0xFFFFFEFB (0xFFFFFFFB after turning).", Host.Lines());
        }

        [Fact]
        public void ReticleSitsAlongTheDominantControllersRay()
        {
            Hold(ItemType.FreezeBomb);
            // Unplugged in finally so later tests see no controllers.
            var hands = Controllers.Plug();
            try
            {
                new GameObject("Input").AddComponent<InputManager>();
                Wall(10f);
                EngineLoop.RunFrames(12, 0.1f);
                hands.Right.SetFeatureValue(CommonUsages.primaryButton, true);
                Frame(false);
                hands.Right.SetFeatureValue(CommonUsages.primaryButton, false);
                hands.Right.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.Euler(0f, 30f, 0f));
                Frame(false);
                Frame();
                // A 30 degree yaw meets the wall 10 m ahead at x = 10·tan 30° ≈ 5.77 m.
                Near(Eye + new Vector3(10f * Mathf.Tan(Mathf.PI / 6f), 0f, 10f), R("freezeBombReticle").position);
            }
            finally { Controllers.Unplug(hands); }
        }

        [Fact]
        public void MissingGameMemberTurnsGameAimOffWithOneErrorAndReticlesUseTheRaycast()
        {
            Hold(ItemType.ElephantGun);
            Wall(100f);
            var harmony = new Harmony("reticles.tests");
            try
            {
                // Once the prefix throws, gun reticles fall back to the raycast: the wall at 100 m
                // is hit instead of stopping at the 80 m range.
                harmony.Patch(AccessTools.Method(typeof(PlayerInventory), nameof(PlayerInventory.GetFirearmAimPoint)), new HarmonyMethod(typeof(ReticleTests), nameof(Missing)));
                Frame();
                Frame();
                Near(Ahead(100f), R("elephantGunReticle").position);
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
                // The unavailable flag is static and would keep game aim off in later tests.
                AccessTools.Field(typeof(GameAimPoint), "_unavailable").SetValue(null, false);
            }
            // Two frames hit the thrown exception, yet exactly one error is logged.
            Assert.Single(Host.Lines(), l => l.StartsWith("[Error:SBGVR] Gun crosshairs: the game's aiming code has changed (Method 'PlayerInventory.GetFirearmAimPoint' not found"));
        }

        [Fact]
        public void AimLineRunsFromTheHandToTheReticlesDrawnCentre()
        {
            Hold(ItemType.FreezeBomb);
            Settings.AimLine.Value = true;
            Wall(10f);
            var dot = new GameObject("Dot", typeof(RectTransform)).AddComponent<Image>().rectTransform;
            dot.SetParent(R("freezeBombReticle"), false);
            // The dot sits 20 units above the reticle's pivot, so its centre differs from the
            // reticle position.
            dot.anchoredPosition = new Vector2(0f, 20f);
            dot.sizeDelta = new Vector2(8f, 8f);
            Frame();
            var corners = new Vector3[4];
            dot.GetWorldCorners(corners);
            // Corners 0 and 2 are opposite, so their midpoint is the dot's drawn centre.
            Vector3 start = _player.RightHandEquipmentSwitcher.transform.position, end = (corners[0] + corners[2]) / 2f;
            Assert.True(Line.enabled && end.y > Eye.y + 0.1f);
            Near(start, Line.GetPosition(0));
            Near(end, Line.GetPosition(1));
            // Each end's width scales with that end's distance from the eye.
            Assert.Equal(0.0018f * Vector3.Distance(Eye, start), Line.startWidth, 6);
            Assert.Equal(0.0018f * Vector3.Distance(Eye, end), Line.endWidth, 6);
            Object.DestroyImmediate(_player.RightHandEquipmentSwitcher.gameObject);
            Frame();
            // With the hand gone, the line starts at (0, 1, 0).
            Near(Vector3.up, Line.GetPosition(0));
            Frame(false);
            Assert.False(Line.enabled);
        }

        [Fact]
        public void AimLineIsOffForOtherReticlesWithASettingOffAndOutOfVr()
        {
            Hold(ItemType.FreezeBomb);
            // Each case turns one thing off; inWorld says whether the shown reticle should stay
            // out of the HUD.
            var cases = new (Action off, bool inWorld)[]
            {
                (() => Settings.AimLine.Value = false, true),
                (() => Settings.WorldSpaceReticles.Value = false, false),
                (() => _player.NetworkedEquippedItem = ItemType.Thunderstorm, true),
                (() => _player.NetworkedEquippedItem = ItemType.Railgun, true),
                (Host.StopVr, false),
            };
            foreach (var (off, inWorld) in cases)
            {
                // Reset before each case, since each off action persists; stopping VR is last
                // because every other case needs VR running.
                Settings.AimLine.Value = Settings.WorldSpaceReticles.Value = true;
                _player.NetworkedEquippedItem = ItemType.FreezeBomb;
                Frame();
                Assert.True(Line.enabled);
                off();
                Frame();
                Assert.False(Line.enabled);
                // A parent other than the manager means the reticle is still placed in the world.
                Assert.Equal(inWorld, _manager.Shown.transform.parent != _manager.transform);
            }
        }
    }
}
