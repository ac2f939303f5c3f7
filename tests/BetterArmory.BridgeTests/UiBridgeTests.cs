using System.Linq;
using ReticleShape = MelvoDex.Interactive.Feedback.ReticleShape;
using MelvoDex.Weapons;
using TMPro;
using UnityEngine;
using Xunit;
using Y4NGZUI;
using ZENRIRIXCompany.Experience.UITheme;
using static BetterArmory.Tests.Controls;

namespace BetterArmory.Tests
{
    // The bridges with the UI plug-in (Y4NGZUI) and ZENRIRIXCore present, a weapon in hand: the UI plug-in's reticle and
    // hotbar poll the plug-in's providers, its palette, visibility gate and HUD motion drive the armory's HUD, and
    // Core's ammo readout, AmmoRow theme (40C0A0, from PresentPlugins) and compact rows take the ammo row.
    public class UiBridgeTests
    {
        [Fact]
        public void Y4ngzuisReticleTakesTheHeldFirearmsShapeAndHitsWhileTheArmorysOwnRendererStaysOff()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            // Hits is a static count shared across tests, so the test compares it with the value
            // read before its own shot.
            int hits = CombatReticleHud.Hits;
            CyviMexBase revolver = scene.SpawnHeld(WeaponCatalog.RevolverId);
            EnemyAI enemy = scene.SpawnEnemy(5f, 30);
            EngineHost.Run(0.3f);
            // The UI plug-in's Update polls the registered provider each frame, and this wait
            // gives it frames in which to read the held revolver's shape and radius.
            Assert.Equal((int)ReticleShape.Pistol, CombatReticleProvider.Shape);
            Assert.True(CombatReticleProvider.Radius > 0f);
            // The armory's own reticle segments may exist, but none of them may be active while
            // the UI plug-in draws the reticle.
            Assert.DoesNotContain(Object.FindObjectsOfType<RectTransform>(), t => t.name.StartsWith("ReticleSegment_") && t.gameObject.activeInHierarchy);

            Click();
            Assert.True(enemy.enemyHP < 30);
            Assert.Equal(hits + 1, CombatReticleHud.Hits);
            scene.Drop(revolver);
            EngineHost.Run(0.2f);
            // With nothing in hand, the next polls must report the None shape.
            Assert.Equal((int)ReticleShape.None, CombatReticleProvider.Shape);
        }

        [Fact]
        public void TheHotbarShowsTheHeldWeaponsRoundsAndTheArmoryCounterStepsAsideUntilItsAmmoBarsAreOff()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            scene.SetReserve(WeaponAmmoType.SmallCaliberRounds, 9);
            scene.SpawnHeld(WeaponCatalog.RevolverId);
            try
            {
                EngineHost.Run(0.2f);
                // The hotbar's slot count is the revolver's full magazine of 6, read at the slot
                // the player is holding.
                Assert.Equal(6, HotbarAmmoProvider.Rounds[Local.currentItemSlot]);
                Click();
                EngineHost.Run(0.2f);
                Assert.Equal(5, HotbarAmmoProvider.Rounds[Local.currentItemSlot]);
                // Resources.FindObjectsOfTypeAll also returns inactive objects, so this checks
                // that the Rounds text is there only as an inactive object or not at all.
                Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<TMP_Text>(), t => t.name == "Rounds" && t.gameObject.activeInHierarchy);

                HotbarAmmoProvider.AmmoBars.Value = false;
                EngineHost.Run(0.2f);
                Assert.True(HudText("Rounds").gameObject.activeInHierarchy);
                // The text shows the 5 rounds left after one shot over the reserve of 9 set above.
                Assert.Equal("5 / 9", HudText("Rounds").text);
            }
            finally
            {
                HotbarAmmoProvider.AmmoBars.Value = true;
            }
        }

        [Fact]
        public void CoresAmmoReadoutFollowsTheHeldWeaponAndItsThemePaintsAndCompactsTheRow()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            scene.SetReserve(WeaponAmmoType.SmallCaliberRounds, 9);
            // Ammo bars off hands the ammo readout back to the armory, so its Rounds row shows.
            HotbarAmmoProvider.AmmoBars.Value = false;
            try
            {
                CyviMexBase revolver = scene.SpawnHeld(WeaponCatalog.RevolverId);
                EngineHost.Run(0.2f);
                // The string follows the stub's PublishMagazine format: weapon ID, magazine over
                // size, then reserve.
                Assert.Equal("weapon " + revolver.GetInstanceID() + ": 6/6, reserve 9", HudAmmoReadout.Ammo);
                // The expected colour is the AmmoRow tint 40C0A0 installed from Core's config.
                Assert.Equal(new Color(0x40 / 255f, 0xC0 / 255f, 0xA0 / 255f, 1f), HudText("Rounds").color);
                var row = (RectTransform)HudText("Rounds").transform.parent;
                Assert.Equal(new Vector2(174f, 42f), row.sizeDelta);    // Core's config asks for the compact rows
                HudAmmoReadout.CompactRows.Value = false;
                EngineHost.Run(0.2f);
                // Once the compact request is off, the next refresh gives the row its full 250 x
                // 72 size.
                Assert.Equal(new Vector2(250f, 72f), row.sizeDelta);
                Click();
                EngineHost.Run(0.2f);
                Assert.Equal("weapon " + revolver.GetInstanceID() + ": 5/6, reserve 9", HudAmmoReadout.Ammo);

                scene.Drop(revolver);
                EngineHost.Run(0.2f);
                // After the drop, the readout is cleared, and the stub then stores null.
                Assert.Null(HudAmmoReadout.Ammo);
            }
            finally
            {
                HudAmmoReadout.CompactRows.Value = true;
                HotbarAmmoProvider.AmmoBars.Value = true;
            }
        }

        [Fact]
        public void WithoutACoreThemeTheAmmoRowAndWidgetTakeThePalettesAccent()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            Color accent = UiTheme.Accent;
            // The installed AmmoRow tint is saved so that the finally block can install it again.
            HudThemePackages.TryGet(HudSurface.AmmoRow, out Color tint);
            HotbarAmmoProvider.AmmoBars.Value = false;
            try
            {
                // Removing the package fires Changed and leaves the row with no Core theme, so the
                // palette accent applies.
                HudThemePackages.Remove(HudSurface.AmmoRow);
                // One grenade in reserve brings up the throwable widget, whose swap hint and Core
                // flag are checked below.
                scene.SetReserve(WeaponAmmoType.Grenades, 1);
                scene.SpawnHeld(WeaponCatalog.RevolverId);
                EngineHost.Run(1.5f);
                Assert.Equal(accent, HudText("Rounds").color);
                UiTheme.Accent = new Color(0.9f, 0.2f, 0.1f, 1f);
                EngineHost.Run(0.2f);
                // The new accent must show within 0.2 s, so the HUD reads the palette while
                // running and not only once.
                Assert.Equal(UiTheme.Accent, HudText("Rounds").color);
                Assert.Equal(UiTheme.Accent, HudText("Header").color);
                Assert.Equal(UiTheme.Accent, Resources.FindObjectsOfTypeAll<TMP_Text>()
                    .Single(t => t.name == "SwapHint" && t.transform.parent?.name == "ThrowableWidget").color);
                Assert.True(HudAmmoReadout.Throwable);                  // Core hears the widget is up
            }
            finally
            {
                UiTheme.Accent = accent;
                HudThemePackages.Install(HudSurface.AmmoRow, tint);
                HotbarAmmoProvider.AmmoBars.Value = true;
            }
        }

        [Fact]
        public void TheGameplayUiGateHidesAndShowsTheArmoryHudAndHudMotionMovesIt()
        {
            PresentPlugins.Start();
            using var scene = new Scene();
            HotbarAmmoProvider.AmmoBars.Value = false;
            try
            {
                scene.SpawnHeld(WeaponCatalog.RevolverId);
                EngineHost.Run(0.3f);
                Transform row = HudText("Rounds").transform.parent;
                Assert.True(row.gameObject.activeInHierarchy);

                Local.inTerminalMenu = true;
                EngineHost.Run(0.5f);
                // In the terminal the stub's Update sets IsVisible to false; the armory must then
                // hide the row and turn the reticle presentation off.
                Assert.False(row.gameObject.activeInHierarchy);
                Assert.False(CombatReticleHud.Visible);
                Local.inTerminalMenu = false;
                EngineHost.Run(0.5f);
                Assert.True(row.gameObject.activeInHierarchy);
                Assert.True(CombatReticleHud.Visible);

                // A sidestep of a metre in one frame sways the row against the movement, and it settles again.
                float rest = ((RectTransform)row).anchoredPosition.x;
                // A metre in 1/60 s is a speed of 60 m/s on x, and the stub samples clamp(-60 x
                // 0.01) = -0.6, which pushes the row left.
                Local.transform.position += Vector3.right;
                EngineHost.Step(1f / 60f);
                Assert.True(((RectTransform)row).anchoredPosition.x < rest - 0.1f);
                EngineHost.Step(1f / 60f);
                // With no movement in this frame the sampled speed and offset are 0, so the row is
                // back at rest to three decimals.
                Assert.Equal(rest, ((RectTransform)row).anchoredPosition.x, 3);
            }
            finally
            {
                Local.inTerminalMenu = false;
                HotbarAmmoProvider.AmmoBars.Value = true;
            }
        }

        /// <summary>
        /// Single throws unless exactly one text matches. The parent check sets these texts apart
        /// from ones with the same name elsewhere, such as SwapHint under ThrowableWidget.
        /// </summary>
        private static TMP_Text HudText(string name) =>
            Resources.FindObjectsOfTypeAll<TMP_Text>().Single(t => t.name == name && t.transform.parent?.name == "AmmoCounter");
    }
}
