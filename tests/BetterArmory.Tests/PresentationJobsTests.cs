/*
 * Drives the armory's presentation through frames and player input, then reads the results back
 * from scene objects: HUD text and fill bars, reticle segment positions, canvas alpha, live
 * particle systems and the clips each AudioSource has recorded as played. Each scenario starts the
 * host, builds a disposable Scene, spawns weapons, reserves, walls or players, and advances time
 * with EngineHost.Run or Step before asserting, because readouts such as the throwable widget
 * refresh at 10 Hz and effects retire on timers. Shared state a scenario changes (field of view,
 * recoil strength, cursor mode, inShipPhase, hudHidden) is put back in a finally block or right
 * after it is read, so later tests start from the same state. The last tests call the rule types
 * directly with worked numbers, and the private helpers at the end find HUD nodes by name and
 * parent name.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MelvoDex.HUD;
using MelvoDex.Interactive.Feedback;
using MelvoDex.Weapons;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using ZENRIRIXInteractions.InteractionAnimationApi;
using static BetterArmory.Tests.Controls;

namespace BetterArmory.Tests
{
    // The presentation jobs (HUD ammo counter, throwable widget, reticle, hit marker, recoil and effects,
    // first/third person) driven as a player would; results read from the stand-in's objects (nothing is drawn).
    public class PresentationJobsTests
    {
        /// <summary>
        /// One run through the ammo counter's three readout kinds: a magazine with its reserve, the
        /// chainsaw's rev meter and the extinguisher's tank meter, with the rounds line hidden in
        /// between when nothing is held.
        /// </summary>
        [Fact]
        public void AmmoCounterShowsMagazineAndReserveFollowsShotAndReloadShowsMetersAndHidesEmptyHanded()
        {
            // Called without the config map that PresentPlugins.Start passes.
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            // Nine spare rounds, so the counter reads magazine first and reserve second, starting
            // at "6 / 9" with the revolver's six loaded.
            scene.SetReserve(WeaponAmmoType.SmallCaliberRounds, 9);
            CyviMexBase revolver = scene.SpawnHeld(WeaponCatalog.RevolverId);
            // Running 0.2 s gives the HUD time to refresh before its text is read.
            EngineHost.Run(0.2f);
            Assert.Equal("AMMO", HudText("Header").text);
            Assert.Equal("6 / 9", HudText("Rounds").text);
            Assert.True(HudText("Rounds").gameObject.activeInHierarchy);

            // One click fires one round from the magazine (6 to 5) and leaves the reserve at 9.
            Click();
            EngineHost.Run(0.2f);
            Assert.Equal("5 / 9", HudText("Rounds").text);
            // The reload moves only the missing round: 5 + 1 = 6 loaded and 9 - 1 = 8 left, and 9
            // s is long enough for it to finish.
            Tap(Key.R);
            EngineHost.Run(9f);
            Assert.Equal("6 / 8", HudText("Rounds").text);
            Assert.Contains(revolver.GetComponentsInChildren<AudioSource>(true).SelectMany(a => a.PlayedClips),
                c => c.name == "ZENRIRIX_revolver_reload_barrel_out");     // the loose reload clip

            // With empty hands the rounds line is deactivated, not blanked, so HudText has to find
            // inactive objects too.
            scene.Drop(revolver);
            EngineHost.Run(0.2f);
            Assert.False(HudText("Rounds").gameObject.activeInHierarchy);

            // The chainsaw switches the same counter to its rev readout: REV header, a PULL prompt
            // and the RevBar fill, which sits at 0 before any pull.
            CyviMexBase chainsaw = scene.SpawnHeld(WeaponCatalog.ChainsawId);
            EngineHost.Run(0.2f);
            Assert.Equal("REV", HudText("Header").text);
            Assert.Contains("PULL", HudText("Rounds").text);
            Assert.True(RevFill().gameObject.activeInHierarchy);
            Assert.Equal(0f, RevFill().anchorMax.x);                    // not pulled yet
            Assert.NotEqual(BetterArmory.Ui.ArmoryUiStyle.DangerColor, HudText("Rounds").color);   // neither locked nor venting
            // Dropped without running a frame, so the extinguisher's readout below replaces the
            // chainsaw's directly.
            scene.Drop(chainsaw);

            // A full tank reads 100%, and the same RevBar fill serves as the tank meter, reaching
            // anchorMax.x of 1.
            scene.SpawnHeld(WeaponCatalog.ExtinguisherId);
            EngineHost.Run(0.2f);
            Assert.Equal("TANK", HudText("Header").text);
            Assert.Equal("100%", HudText("Rounds").text);
            Assert.Equal(1f, RevFill().anchorMax.x);                    // a full tank
        }

        /// <summary>
        /// The throwable widget appears only while a grenade or molotov is in reserve; it fades in
        /// and out over time, and a swap flashes the hint and plays a clip.
        /// </summary>
        [Fact]
        public void ThrowableWidgetShowsTheKindCountAndKeysFadesInFlashesOnASwapAndFadesOut()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            // Both reserves at zero keep the widget absent; FindObjectsOfType sees active objects
            // only, so null also covers a widget that exists but is inactive.
            scene.SetReserve(WeaponAmmoType.Grenades, 0);
            scene.SetReserve(WeaponAmmoType.Molotovs, 0);
            EngineHost.Run(1f);
            Assert.Null(WidgetGroup());

            scene.SetReserve(WeaponAmmoType.Grenades, 1);
            scene.SetReserve(WeaponAmmoType.Molotovs, 2);
            EngineHost.Run(0.25f);                                   // the selector and the HUD refresh at 10 Hz
            CanvasGroup group = WidgetGroup();
            Assert.NotNull(group);
            Assert.InRange(group.alpha, 0.01f, 0.99f);               // fading in
            EngineHost.Run(1f);
            Assert.Equal(1f, group.alpha);
            // The swap hint shows the N key in brackets; Trim guards against padding around it.
            Assert.Equal("[N]", WidgetText("SwapHint").text.Trim());
            Assert.False(string.IsNullOrWhiteSpace(WidgetText("ThrowKey").text));

            // The active kind and the hint's colour are recorded first, so the swap and its flash
            // can be measured against them.
            ThrowableKind before = ThrowableSelector.Active;
            Color ink = WidgetText("SwapHint").color;
            bool inShip = StartOfRound.Instance.inShipPhase;
            // Counting the UI clips first lets the assertion below look only at clips played after
            // the swap.
            int heard = HUDManager.Instance.UIAudio.PlayedClips.Count;
            StartOfRound.Instance.inShipPhase = false;              // throwables switch on a moon
            Tap(Key.N);
            // inShipPhase goes back right after the tap, so a failing assertion cannot leave the
            // ship phase changed for other tests.
            StartOfRound.Instance.inShipPhase = inShip;
            Assert.NotEqual(before, ThrowableSelector.Active);
            EngineHost.Run(0.15f);
            Assert.Contains(HUDManager.Instance.UIAudio.PlayedClips.Skip(heard), c => c.name == "ZENRIRIX_ThrowableSwap");
            // The count follows whichever kind became active: 2 molotovs read "x2" and 1 grenade
            // reads "x1".
            string count = ThrowableSelector.Active == ThrowableKind.Molotov ? "x2" : "x1";
            Assert.Equal(count, WidgetText("Count").text);
            Assert.NotEqual(ink, WidgetText("SwapHint").color);      // the swap flash
            // After a second the flash has worn off and the hint returns to its recorded colour.
            EngineHost.Run(1f);
            Assert.Equal(ink, WidgetText("SwapHint").color);
            HUDManager.Instance.hudHidden = true;                    // a hidden HUD takes it at once
            EngineHost.Step(1f / 60f);
            // The state is captured before hudHidden is restored, so the HUD is shown again even
            // if the assertion fails.
            bool shown = group.gameObject.activeInHierarchy;
            HUDManager.Instance.hudHidden = false;
            Assert.False(shown);
            // Half a second lets the widget settle back in after the HUD returns, before the
            // fade-out is measured.
            EngineHost.Run(0.5f);

            // Emptying both reserves starts the fade-out; 0.25 s in the alpha is partial, and 1.5
            // s later the widget is deactivated.
            scene.SetReserve(WeaponAmmoType.Grenades, 0);
            scene.SetReserve(WeaponAmmoType.Molotovs, 0);
            EngineHost.Run(0.25f);
            Assert.InRange(group.alpha, 0.01f, 0.99f);               // fading out
            EngineHost.Run(1.5f);
            Assert.False(group.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// The reticle's gap is the spread projected onto the screen, so it changes with field of
        /// view and shot pulses, except for weapons whose spread is only cosmetic.
        /// </summary>
        [Fact]
        public void ReticleDrawsTheWeaponsCrosshairSizedBySpreadAndViewWidensOnAShotAndCuesAPickup()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            Camera camera = Local.gameplayCamera;
            float fov = camera.fieldOfView;
            // The cursor setting, like the field of view, is saved here and restored in the
            // finally block.
            VanillaCursorIconMode cursorMode = Plugin.CrosshairVanillaCursorIcon.Value;
            CyviMexBase revolver = scene.SpawnHeld(WeaponCatalog.RevolverId);
            try
            {
                EngineHost.Run(1f);
                Assert.Equal(5, ActiveSegments().Length);          // four ticks and a centre dot
                float wide = ReticleGap();
                // Halving the field of view more than doubles the magnification of a 5 degree cone
                // (tan 30 to tan 15 is about 2.15), so 1.5 times is a loose bound.
                camera.fieldOfView = fov / 2f;                      // a narrower view shows the same cone larger
                EngineHost.Run(0.2f);
                float narrow = ReticleGap();
                Assert.True(narrow > wide * 1.5f, $"{narrow} vs {wide}");

                // Read straight after the click without running a frame, so the shot pulse is seen
                // before it decays.
                Click();
                float pulsed = ReticleGap();
                Assert.True(pulsed > narrow, $"{pulsed} vs {narrow}");
                // Two seconds lets the pulse settle back to within half a unit of the narrow-view
                // gap.
                EngineHost.Run(2f);
                Assert.InRange(ReticleGap(), narrow - 0.5f, narrow + 0.5f);

                // Honest Sizing Only: a weapon whose spread is decorative gets its family's fixed size, whatever the view.
                revolver.Config.SpreadIsCosmetic = true;
                // The gap is read under the narrow view and then again under the original view;
                // the two must agree within 0.01.
                EngineHost.Run(0.2f);
                float cosmetic = ReticleGap();
                camera.fieldOfView = fov;
                EngineHost.Run(0.2f);
                Assert.InRange(ReticleGap(), cosmetic - 0.01f, cosmetic + 0.01f);
                revolver.Config.SpreadIsCosmetic = false;

                // A pickup in view: the interaction cue joins the crosshair, the vanilla hand icon per the setting.
                scene.SpawnPickup(1.5f);
                // Each cursor mode is checked after a short run: Hide disables the hand icon, Fade
                // keeps it enabled at alpha 0, and Show keeps it enabled at full alpha.
                Plugin.CrosshairVanillaCursorIcon.Value = VanillaCursorIconMode.Hide;
                EngineHost.Run(0.3f);
                Assert.True(ActiveSegments().Length > 5);
                Assert.False(Local.cursorIcon.enabled);
                Plugin.CrosshairVanillaCursorIcon.Value = VanillaCursorIconMode.Fade;
                EngineHost.Run(0.1f);
                Assert.True(Local.cursorIcon.enabled);
                Assert.Equal(0f, Local.cursorIcon.color.a);
                Plugin.CrosshairVanillaCursorIcon.Value = VanillaCursorIconMode.Show;
                EngineHost.Run(0.1f);
                Assert.True(Local.cursorIcon.enabled);
                Assert.Equal(1f, Local.cursorIcon.color.a);
            }
            finally
            {
                revolver.Config.SpreadIsCosmetic = false;
                camera.fieldOfView = fov;
                Plugin.CrosshairVanillaCursorIcon.Value = cursorMode;
            }
        }

        /// <summary>
        /// A hit must register, light the marker and play exactly one new UI clip all within the
        /// Press call, before any frame runs.
        /// </summary>
        [Fact]
        public void ALocalHitOnAnEnemyShowsTheHitMarkerAndPlaysTheGeneratedTick()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            scene.SpawnHeld(WeaponCatalog.RevolverId);
            // The enemy starts with 30 HP, which is what the later enemyHP < 30 check measures
            // against.
            EnemyAI enemy = scene.SpawnEnemy(5f, 30);
            AudioSource ui = HUDManager.Instance.UIAudio;
            // UI clip count before the shot, so Assert.Single sees only clips from this hit.
            int played = ui.PlayedClips.Count;
            CanvasGroup marker = ReticleChild("HitMarker").GetComponent<CanvasGroup>();
            Assert.Equal(0f, marker.alpha);

            Press();
            Assert.True(enemy.enemyHP < 30);
            Assert.True(marker.alpha > 0.5f);
            AudioClip tick = Assert.Single(ui.PlayedClips.Skip(played));
            Assert.Equal("ZENRIRIX_CombatHitTick", tick.name);
            // The tick clip must hold audio samples, not just exist under the expected name.
            Assert.True(tick.samples > 0);
            Release();
            // After release, 0.3 s fades the hit marker fully back to zero alpha.
            EngineHost.Run(0.3f);
            Assert.Equal(0f, marker.alpha);
        }

        /// <summary>
        /// One shot at a wall 6 away checks the view kick, muzzle flash, bullet hole, impact
        /// particles and sounds, and their timed retirement; then recoil strength 0, the drop clip,
        /// the rifle's handling clips and a fire axe's mark.
        /// </summary>
        [Fact]
        public void AShotKicksByRecoilStrengthLeavesAFlashImpactAndHoleThatRetireWeaponSoundsPlayAndAnAxeMarksAWall()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            float strength = Plugin.WeaponsRecoilStrength.Value;
            CyviMexBase revolver = scene.SpawnHeld(WeaponCatalog.RevolverId);
            GameObject wall = scene.SpawnWall(6f);
            Transform view = Local.gameplayCamera.transform;
            // Counts per source before the shot; a source created later has no entry and its clips
            // are counted from 0 through the TryGetValue fallback.
            var played = Object.FindObjectsOfType<AudioSource>().ToDictionary(a => a, a => a.PlayedClips.Count);
            try
            {
                Press();
                // DeltaAngle turns a stored pitch such as 359 into -1, so a negative value means
                // the view turned upward.
                float kick = Mathf.DeltaAngle(0f, view.localEulerAngles.x);
                Assert.True(kick < -0.5f, "pitch " + kick);         // the view kicks up
                Transform flash = revolver.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name.StartsWith("ZENRIRIX_MuzzleFlash"));
                Assert.NotNull(flash);
                Assert.True(flash.GetComponent<ParticleSystem>().isPlaying);
                Transform hole = wall.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name.StartsWith("ZENRIRIX_BulletHole"));
                Assert.NotNull(hole);
                // The hole has to sit on the wall, within half a unit of its 6 distance from the
                // view.
                Assert.InRange(Vector3.Distance(hole.position, view.position), 5.5f, 6.5f);
                // Impact particles are matched to this shot by playing within 0.5 of the hole.
                Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name.StartsWith("ZENRIRIX_HitImpact") && p.isPlaying
                    && Vector3.Distance(p.transform.position, hole.position) < 0.5f);
                Assert.Contains(revolver.GetComponentsInChildren<AudioSource>(true)
                    .SelectMany(a => a.PlayedClips.Skip(played.TryGetValue(a, out int n) ? n : 0)), c => c.name == "ZENRIRIX_revolver_fire_ufx_1");
                // The impact sounds a clip from the impact-audio bundle (the wall is untagged: the General family).
                Assert.Contains(Object.FindObjectsOfType<AudioSource>()
                    .SelectMany(a => a.PlayedClips.Skip(played.TryGetValue(a, out int n) ? n : 0)), c => c.name.StartsWith("ZENRIRIX_ImpactAudio_General_"));
                // The log is checked so a missing impact-audio bundle fails here rather than only
                // silencing impacts.
                Assert.DoesNotContain("[ZENRIRIXImpactAudio] Bundle not found", ArmoryHost.Log);
                Release();

                EngineHost.Run(3.5f);                                 // flash 1.5 s, impact 3 s
                Assert.DoesNotContain(revolver.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("ZENRIRIX_MuzzleFlash"));
                Assert.DoesNotContain(Object.FindObjectsOfType<ParticleSystem>(), p => p.name.StartsWith("ZENRIRIX_HitImpact") && p.isPlaying
                    && Vector3.Distance(p.transform.position, hole.position) < 0.5f);

                // Recoil Strength 0: no kick at all.
                Plugin.WeaponsRecoilStrength.Value = 0f;
                // Two seconds lets the earlier kick settle before the resting pitch is taken.
                EngineHost.Run(2f);
                float rest = view.localEulerAngles.x;
                Click();
                // The pitch must match the rest to 3 decimal places after a shot at zero strength.
                Assert.Equal(rest, view.localEulerAngles.x, 3);
                Local.DiscardHeldObject();                            // the revolver lands with its drop clip
                EngineHost.Run(0.5f);
                Assert.Contains(revolver.GetComponent<AudioSource>().PlayedClips, c => c.name == "ZENRIRIX_firearm_drop_ufx_5");

                // Weapon sounds: the grab, reload and pocket (holster) clips the plug-in gives the rifle play as it is handled.
                int heard = Local.itemAudio.PlayedClips.Count;
                CyviMexBase rifle = scene.SpawnHeld(WeaponCatalog.MX16A4Id);
                Item props = rifle.itemProperties;
                Assert.Contains(props.grabSFX, Local.itemAudio.PlayedClips.Skip(heard));
                // Ten rounds loaded and 30 spare, so R starts a reload from a partly filled
                // magazine, whose clip is ReloadTacClip.
                rifle.Magazine = 10;
                scene.SetReserve(WeaponAmmoType.HeavyCaliberRounds, 30);
                var before = Object.FindObjectsOfType<AudioSource>().ToDictionary(a => a, a => a.PlayedClips.Count);
                EngineHost.Run(0.3f);                                 // past the slot-switch guard
                Tap(Key.R);
                EngineHost.Run(0.5f);
                Assert.True(rifle.IsReloading);
                Assert.Contains(rifle.ReloadTacClip, Object.FindObjectsOfType<AudioSource>()
                    .SelectMany(a => a.PlayedClips.Skip(before.TryGetValue(a, out int n) ? n : 0)));
                // Five seconds lets the reload finish before the rifle is pocketed.
                EngineHost.Run(5f);
                // The modulo wraps the last slot back to slot 0; leaving the rifle's slot pockets
                // it and plays its pocketSFX.
                Local.SwitchToItemSlot((Local.currentItemSlot + 1) % Local.ItemSlots.Length);
                Assert.Contains(props.pocketSFX, Local.itemAudio.PlayedClips.Skip(heard));
                Assert.Equal("ZENRIRIX_firearm_holster_longgun", props.pocketSFX.name);

                // A fire axe swung into a wall leaves its mark there.
                scene.SpawnHeld(WeaponCatalog.FireAxeId);
                // The wall sits 1.2 away, within reach of the swing; the mark is any MeshRenderer
                // under the wall other than the wall's own.
                GameObject near = scene.SpawnWall(1.2f);
                EngineHost.Run(0.5f);
                Click();
                EngineHost.Run(1.5f);
                Assert.Contains(near.GetComponentsInChildren<MeshRenderer>(), r => r.transform != near.transform);
            }
            finally
            {
                // Restored here so a failed assertion cannot leave recoil at zero for later tests.
                Plugin.WeaponsRecoilStrength.Value = strength;
            }
        }

        /// <summary>
        /// Holding a revolver starts the local arms animation, which a ladder suspends and a
        /// pocketing ends; a remote holder gets a replica with the model seated at his hand.
        /// </summary>
        [Fact]
        public void EquipStartsTheArmsALadderTakesThemPocketingStopsThemAndAnotherPlayerCarriesItSeatedInHisHands()
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            scene.SpawnHeld(WeaponCatalog.RevolverId);
            // The equip alone starts the Live interaction; no frame is run first.
            Assert.True(LCInteractionAnimationAPI.TryGetActiveInteraction(Local, InteractionAnimationPresentationKind.Live, out _));
            // A ladder takes the body: the arms yield, and come back once it is let go.
            Local.isClimbingLadder = true;
            EngineHost.Run(0.5f);
            // These checks omit the kind, so the local player must have no interaction of any
            // kind.
            Assert.False(LCInteractionAnimationAPI.TryGetActiveInteraction(Local, out _));
            Local.isClimbingLadder = false;
            // 1.5 s after leaving the ladder the Live interaction must be running again.
            EngineHost.Run(1.5f);
            Assert.True(LCInteractionAnimationAPI.TryGetActiveInteraction(Local, InteractionAnimationPresentationKind.Live, out _));
            Local.SwitchToItemSlot((Local.currentItemSlot + 1) % Local.ItemSlots.Length);
            EngineHost.Run(1f);
            Assert.False(LCInteractionAnimationAPI.TryGetActiveInteraction(Local, out _));

            // Another player grabs a revolver the host still owns: the host hands him its ownership, and he is
            // seen carrying it, its model seated at his right hand, until he pockets it.
            PlayerControllerB other = scene.ConnectRemotePlayer();
            CyviMexBase carried = scene.SpawnHeld(WeaponCatalog.RevolverId, other);
            // Client 1 owns the revolver once the remote player holds it.
            Assert.Equal(1ul, carried.NetworkObject.OwnerClientId);
            Assert.True(LCInteractionAnimationAPI.TryGetActiveInteraction(other, InteractionAnimationPresentationKind.Replica, out _));
            // The remote player's right hand is found by its full bone path from the player root.
            Transform hand = other.transform.Find("spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R");
            Transform model = carried.transform.Find(carried.Landmarks.VisualRootName);
            // The visual root sits within 0.12 of the hand while the item's own transform is over
            // 0.2 away, showing the model was moved to the hand rather than the item.
            Assert.InRange(Vector3.Distance(model.position, hand.position), 0f, 0.12f);
            Assert.True(Vector3.Distance(carried.transform.position, hand.position) > 0.2f);   // seated, not left where the item sits
            other.SwitchToItemSlot((other.currentItemSlot + 1) % other.ItemSlots.Length);
            EngineHost.Run(1f);
            Assert.False(LCInteractionAnimationAPI.TryGetActiveInteraction(other, out _));
            // Pocketing also removes the carrier component that seated the model.
            Assert.Null(carried.GetComponent<WeaponThirdPersonVisualCarrier>());
        }

        /// <summary>
        /// The same start and stop rules, for the local player and a remote replica, run for a
        /// melee, a chainsaw and a stream weapon.
        /// </summary>
        [Theory]
        [InlineData(WeaponCatalog.FireAxeId)]
        [InlineData(WeaponCatalog.ChainsawId)]
        [InlineData(WeaponCatalog.FlameThrowerId)]
        public void EquipStartsTheArmsOfAMeleeChainsawOrStreamWeaponAndAnotherPlayersReplicaPocketingStopsThem(string weaponId)
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            scene.SpawnHeld(weaponId);
            Assert.True(LCInteractionAnimationAPI.TryGetActiveInteraction(Local, InteractionAnimationPresentationKind.Live, out _));
            Local.SwitchToItemSlot((Local.currentItemSlot + 1) % Local.ItemSlots.Length);
            EngineHost.Run(1f);
            Assert.False(LCInteractionAnimationAPI.TryGetActiveInteraction(Local, out _));

            PlayerControllerB other = scene.ConnectRemotePlayer();
            scene.SpawnHeld(weaponId, other);
            Assert.True(LCInteractionAnimationAPI.TryGetActiveInteraction(other, InteractionAnimationPresentationKind.Replica, out _));
            other.SwitchToItemSlot((other.currentItemSlot + 1) % other.ItemSlots.Length);
            EngineHost.Run(1f);
            Assert.False(LCInteractionAnimationAPI.TryGetActiveInteraction(other, out _));
        }

        /// <summary>
        /// A throw on key B plays the HandItem arms until the throw ends; a remote throw is started
        /// and cancelled through host messages.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AThrowPlaysTheArmsUntilItIsOverAndAnotherPlayersThrowIsSeenUntilHeCancelsIt(bool molotov)
        {
            ArmoryHost.EnsureStarted();
            using var scene = new Scene();
            // Exactly one kind is stocked, so B throws that kind without a swap.
            scene.SetReserve(WeaponAmmoType.Grenades, molotov ? 0 : 1);
            scene.SetReserve(WeaponAmmoType.Molotovs, molotov ? 1 : 0);
            bool inShip = StartOfRound.Instance.inShipPhase;
            StartOfRound.Instance.inShipPhase = false;                  // throwables are thrown on a moon
            try
            {
                // The 0.3 s run lets the selector pick up the new reserves before B is pressed.
                EngineHost.Run(0.3f);
                // B is held 0.5 s to show the HandItem interaction mid-throw; after release, 4 s
                // lets the throw end.
                Keyboard.current.Press(Key.B);
                EngineHost.Run(0.5f);
                Assert.True(LCInteractionAnimationAPI.TryGetActiveInteraction(Local, InteractionAnimationPresentationKind.HandItem, out _));
                Keyboard.current.Release(Key.B);
                EngineHost.Run(4f);
                Assert.False(LCInteractionAnimationAPI.TryGetActiveInteraction(Local, out _));

                // Client 1 asks the host to start a throw (player object id, throw id, kind), then cancels it.
                PlayerControllerB other = scene.ConnectRemotePlayer();
                // The payload is 13 bytes: 8 for the ulong object id, 4 for throw id 7 and 1 for
                // the kind, 0 for a grenade and 1 for a molotov, in BitConverter's machine byte
                // order.
                byte[] request = System.BitConverter.GetBytes(other.NetworkObjectId)
                    .Concat(System.BitConverter.GetBytes(7u)).Append((byte)(molotov ? 1 : 0)).ToArray();
                var net = NetworkManager.Singleton.CustomMessagingManager;
                Assert.True(net.DeliverNamedMessage("ZENRIRIX_HandGrenade_StartRequest_v2", 1UL, request));
                EngineHost.Run(0.5f);
                Assert.True(LCInteractionAnimationAPI.TryGetActiveInteraction(other, InteractionAnimationPresentationKind.Replica, out _));
                // The cancel request reuses the same payload, naming the same player and throw id
                // 7.
                Assert.True(net.DeliverNamedMessage("ZENRIRIX_HandGrenade_CancelRequest_v2", 1UL, request));
                EngineHost.Run(1f);
                Assert.False(LCInteractionAnimationAPI.TryGetActiveInteraction(other, out _));
            }
            finally
            {
                StartOfRound.Instance.inShipPhase = inShip;
            }
        }

        // ------------------------------------------------------------------ rules the jobs rest on

        [Fact]
        public void AmmoReadoutKindFollowsTheFireModeAndTheHotbarScalesMagazinesAndChargeMeters()
        {
            Assert.Equal(AmmoReadoutKind.None, AmmoReadoutRules.OfNative(null));
            Assert.Equal(AmmoReadoutKind.Magazine, AmmoReadoutRules.OfNative(WeaponCatalog.ById(WeaponCatalog.RevolverId)));
            Assert.Equal(AmmoReadoutKind.RevMeter, AmmoReadoutRules.OfNative(WeaponCatalog.ById(WeaponCatalog.ChainsawId)));
            Assert.Equal(AmmoReadoutKind.ChargeMeter, AmmoReadoutRules.OfNative(WeaponCatalog.ById(WeaponCatalog.ExtinguisherId)));
            Assert.Equal(AmmoReadoutKind.None, AmmoReadoutRules.OfNative(WeaponCatalog.ById(WeaponCatalog.FireAxeId)));
            // HidesMagazineHud gives None even for a hitscan weapon that would otherwise read as a
            // magazine.
            Assert.Equal(AmmoReadoutKind.None, AmmoReadoutRules.OfNative(new WeaponConfig { FireMode = WeaponFireMode.HitscanSingle, HidesMagazineHud = true }));

            Assert.True(AmmoReadoutRules.TryHotbarAmmo(AmmoReadoutKind.Magazine, 4, 6, out int rounds, out int capacity));
            Assert.Equal((4, 6), (rounds, capacity));
            // A charge meter is rescaled to a percentage: 0 of 1000 becomes 0 of 100.
            Assert.True(AmmoReadoutRules.TryHotbarAmmo(AmmoReadoutKind.ChargeMeter, 0, 1000, out rounds, out capacity));
            Assert.Equal((0, 100), (rounds, capacity));
            // A zero capacity has no hotbar reading, and a rev meter never has one.
            Assert.False(AmmoReadoutRules.TryHotbarAmmo(AmmoReadoutKind.Magazine, 4, 0, out rounds, out capacity));
            Assert.False(AmmoReadoutRules.TryHotbarAmmo(AmmoReadoutKind.RevMeter, 50, 100, out _, out _));

            // FuelTank takes the family it is given; StockShotgun yields ShotgunShells only when
            // its flag is true; ChargeMeter has no spare family.
            Assert.True(AmmoReadoutRules.TryHotbarSpareFamily(AmmoReadoutKind.FuelTank, false, WeaponAmmoType.Fuel, out WeaponAmmoType family));
            Assert.Equal(WeaponAmmoType.Fuel, family);
            Assert.True(AmmoReadoutRules.TryHotbarSpareFamily(AmmoReadoutKind.StockShotgun, true, WeaponAmmoType.None, out family));
            Assert.Equal(WeaponAmmoType.ShotgunShells, family);
            Assert.False(AmmoReadoutRules.TryHotbarSpareFamily(AmmoReadoutKind.StockShotgun, false, WeaponAmmoType.None, out _));
            Assert.False(AmmoReadoutRules.TryHotbarSpareFamily(AmmoReadoutKind.ChargeMeter, true, WeaponAmmoType.None, out _));
            // A negative spare count is clamped to 0.
            Assert.Equal(0, AmmoReadoutRules.HotbarSpareCount(-3));

            // A null binding falls back to "R", while an empty one stays empty.
            Assert.Equal("R", AmmoReadoutRules.HotbarReloadLabel(null));
            Assert.Equal("", AmmoReadoutRules.HotbarReloadLabel(""));
            // A binding path yields its last segment, upper-cased; a path ending in "/" has no
            // segment after it, so the whole path is upper-cased.
            Assert.Equal("F", AmmoReadoutRules.HotbarReloadLabel("<Keyboard>/f"));
            Assert.Equal("<KEYBOARD>/", AmmoReadoutRules.KeyLeaf("<Keyboard>/"));
        }

        /// <summary>
        /// BuildWeapon and BuildTarget write segments into a shared array from an offset and return
        /// how many they wrote.
        /// </summary>
        [Fact]
        public void ReticleShapesSitOutsideTheGapAndTheTargetFitsInsideIt()
        {
            var segments = new ReticleSegment[16];
            // A pistol at gap 10 writes four 8-long ticks from 10 to 18 (centre 14) plus a width-3
            // centre dot at the origin.
            Assert.Equal(5, ReticleGeometry.BuildWeapon(ReticleShape.Pistol, 10f, segments, 0));
            Assert.Equal(14f, segments[0].Y);                        // an 8 long tick from 10 to 18
            Assert.Equal((0f, 0f, 3f), (segments[4].X, segments[4].Y, segments[4].Width));
            // A negative size counts as no gap, so the 8-long ticks run 0 to 8 (centre 4), and
            // reserving the centre drops the dot, leaving 4.
            Assert.Equal(4, ReticleGeometry.BuildWeapon(ReticleShape.Pistol, -1f, segments, 0, reserveCentreForTarget: true));
            Assert.Equal(4f, segments[0].Y);                         // no size: the ticks start at the centre
            Assert.Equal(4, ReticleGeometry.BuildWeapon(ReticleShape.Rifle, 0f, segments, 0));
            Assert.Equal(9.5f, segments[0].Y);                       // rifle ticks keep 3 clear even at 0
            Assert.Equal(3, ReticleGeometry.BuildWeapon(ReticleShape.Marksman, 5f, segments, 0, reserveCentreForTarget: true));
            // A shotgun at 30 writes 6 segments, the first centred at x -35.
            Assert.Equal(6, ReticleGeometry.BuildWeapon(ReticleShape.Shotgun, 30f, segments, 0));
            Assert.Equal(-35f, segments[0].X);
            Assert.Equal(1, ReticleGeometry.BuildWeapon(ReticleShape.Projectile, 0f, segments, 0, reserveCentreForTarget: true));
            Assert.Equal(-8.5f, segments[0].Y);
            Assert.Equal(0, ReticleGeometry.BuildWeapon(ReticleShape.None, 10f, segments, 0));
            // Six shotgun segments from offset 12 would need indices up to 17 in a 16-long array,
            // so the call throws.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => ReticleGeometry.BuildWeapon(ReticleShape.Shotgun, 10f, segments, 12));

            // Only target shapes build a target cue; the Rifle shape writes nothing.
            Assert.Equal(4, ReticleGeometry.BuildTarget(ReticleShape.Pickup, 1f, 20f, segments, 0));
            Assert.Equal(1, ReticleGeometry.BuildTarget(ReticleShape.Interactable, 0f, 5f, segments, 0));
            Assert.Equal(4.5f, segments[0].Width);                   // scale 0 reads as 1; 2.25 fits in 2.5
            Assert.Equal(1, ReticleGeometry.BuildTarget(ReticleShape.DisabledInteractable, 1f, 20f, segments, 0));
            Assert.Equal(3f, segments[0].Width);
            Assert.Equal(0, ReticleGeometry.BuildTarget(ReticleShape.Rifle, 1f, 20f, segments, 0));
        }

        [Fact]
        public void SpreadProjectsToAViewRadiusThatGrowsAsTheFieldOfViewNarrows()
        {
            // 5 degrees on a 1080-high view at 60 degrees: 540 / tan 30 × tan 5 ≈ 81.8, inside
            // 81..83.
            Assert.InRange(WeaponAccuracy.HalfAngleToViewRadius(5f, 1080f, 60f), 81f, 83f);
            Assert.True(WeaponAccuracy.HalfAngleToViewRadius(5f, 1080f, 30f) > WeaponAccuracy.HalfAngleToViewRadius(5f, 1080f, 60f) * 1.9f);
            Assert.Equal(0f, WeaponAccuracy.HalfAngleToViewRadius(0f, 1080f, 60f));
            Assert.Equal(0f, WeaponAccuracy.HalfAngleToViewRadius(5f, 0f, 60f));
            // A zero field of view must still give a finite radius.
            Assert.True(float.IsFinite(WeaponAccuracy.HalfAngleToViewRadius(5f, 1080f, 0f)));   // the view is kept at 1 degree or more
        }

        /// <summary>
        /// VfxInstanceCache keeps live instances oldest first, caps them overall and per key, and
        /// retires the oldest into a per-key pool or destroys it when the pool is full.
        /// </summary>
        [Fact]
        public void EffectInstancesRetireOldestFirstAtTheirCapsAreBankedWhileThePoolHasRoomAndRecycledPerKey()
        {
            // Three live at most and one pooled, so a second retirement into a pool already
            // holding one destroys the instance.
            var cache = new VfxInstanceCache(maxLive: 3, maxPooled: 1);
            var made = new List<GameObject>();
            // Each tracked instance is also listed in made so the test can destroy any that
            // survive.
            VfxInstanceCache.Entry Track(string key)
            {
                var entry = new VfxInstanceCache.Entry { Instance = new GameObject("fx-" + key), PoolKey = key };
                made.Add(entry.Instance);
                cache.Track(entry, 5f);
                return entry;
            }
            // Live order is a1, a2, b1, with a1 the oldest.
            VfxInstanceCache.Entry a1 = Track("a"), a2 = Track("a"), b1 = Track("b");

            // A key at its own cap reuses its oldest instance, which becomes the newest.
            Assert.True(cache.TryRecycleOldest("a", 2, 5f, out VfxInstanceCache.Entry recycled));
            Assert.Same(a1, recycled);
            Assert.Same(a1, cache.LiveEntryAt(2));
            // "b" holds 1 live, below cap 2, so nothing is recycled.
            Assert.False(cache.TryRecycleOldest("b", 2, 5f, out _));

            // At the overall cap the oldest retires: banked (inactive) while the pool has room, destroyed after.
            cache.EnforceCapacityForNewInstance();
            Assert.Equal(2, cache.LiveCount);
            Assert.Equal(1, cache.PooledCount("a"));
            Assert.False(a2.Instance.activeSelf);
            Track("b");
            // Live is b1, a1 and the new b; b1 retires, but the pool already holds one, so it is
            // destroyed.
            cache.EnforceCapacityForNewInstance();
            // Object.Destroy finishes at the end of a frame, so a step is needed before the
            // destroyed object compares equal to null.
            EngineHost.Step(1f / 60f);
            Assert.True(b1.Instance == null);
            Assert.Equal(0, cache.PooledCount("b"));

            // Renting hands back the pooled a2 and empties the pool, so a second rent fails.
            Assert.True(cache.TryRent("a", out VfxInstanceCache.Entry rented));
            Assert.Same(a2, rented);
            Assert.False(cache.TryRent("a", out _));
            foreach (GameObject go in made)
                if (go != null) Object.Destroy(go);
        }

        // ------------------------------------------------------------------ host's part helpers

        private static TMP_Text HudText(string name) =>
            Resources.FindObjectsOfTypeAll<TMP_Text>().Single(t => t.name == name && t.transform.parent?.name == "AmmoCounter");

        /// <summary>
        /// These lookups use Resources.FindObjectsOfTypeAll, which includes inactive objects, so a
        /// hidden row or bar can still be found and its activeInHierarchy read.
        /// </summary>
        private static RectTransform RevFill() =>
            Resources.FindObjectsOfTypeAll<RectTransform>().Single(t => t.name == "Fill" && t.parent?.name == "RevBar");

        /// <summary>
        /// FindObjectsOfType skips inactive objects, so this returns null once the widget is hidden
        /// or before it exists.
        /// </summary>
        private static CanvasGroup WidgetGroup() =>
            Object.FindObjectsOfType<CanvasGroup>().SingleOrDefault(g => g.name == "ThrowableWidget");

        private static TMP_Text WidgetText(string name) =>
            Resources.FindObjectsOfTypeAll<TMP_Text>().Single(t => t.name == name && t.transform.parent?.name == "ThrowableWidget");

        private static Transform ReticleChild(string name) =>
            Object.FindObjectsOfType<Transform>().Single(t => t.name == name && t.parent?.name == "ZENRIRIX_CombatReticleHud");

        /// <summary>
        /// Only active segments count, which is how the segment count and the gap reflect what the
        /// reticle is drawing.
        /// </summary>
        private static RectTransform[] ActiveSegments() =>
            Object.FindObjectsOfType<RectTransform>()
                .Where(t => t.name.StartsWith("ReticleSegment_") && t.gameObject.activeInHierarchy).ToArray();

        // The crosshair's gap: how far its upper tick sits above the centre.
        private static float ReticleGap() =>
            ActiveSegments().Max(t => t.anchoredPosition.y);
    }
}
