using MelvoDex.Weapons;
using Xunit;

namespace BetterArmory.Tests
{
    public class FirearmRulesTests
    {
        [Fact]
        public void CadenceWindowIsTheLongestOfIntervalCycleAndDelays()
        {
            Assert.Equal(WeaponFireCadence.Kar98KBoltCycleSeconds,
                WeaponFireCadence.ResolveWindowSeconds(0.1f, WeaponFireCadence.Kar98KBoltCycleSeconds, new[] { 0.5f }));
            Assert.Equal(0.7f, WeaponFireCadence.ResolveWindowSeconds(0.1f, -1f, new[] { 0.5f, 0.7f }));
            Assert.Equal(0.1f, WeaponFireCadence.ResolveWindowSeconds(0.1f, -1f, null));
        }

        [Fact]
        public void CadenceGateNeverMovesTheNextShotEarlierAndOpensAtTheExactTime()
        {
            Assert.Equal(10f, WeaponFireCadence.NextFireTime(10f, 9.5f, 0.2f));
            Assert.Equal(9.7f, WeaponFireCadence.NextFireTime(9f, 9.5f, 0.2f), 4);
            Assert.True(WeaponFireCadence.CanFire(10f, 10f));
            Assert.False(WeaponFireCadence.CanFire(9.99f, 10f));
            Assert.Equal(0f, WeaponFireCadence.RefireHoldSeconds(new[] { 0.3f }, 1));
            Assert.Equal(1f, WeaponFireCadence.RefireFadeGain(0f));
            Assert.Equal(0.5f, WeaponFireCadence.RefireFadeGain(0.04f), 4);
            Assert.Equal(0f, WeaponFireCadence.RefireFadeGain(0.08f));
        }

        [Fact]
        public void ShotForceIsCappedByTheDistanceBandOfTheNearestHit()
        {
            Assert.Equal(9, FirearmEnemyForceRules.ShotForceCap(3.69f, 9, 6, 3));
            Assert.Equal(6, FirearmEnemyForceRules.ShotForceCap(FirearmEnemyForceRules.NearBandMeters, 9, 6, 3));
            Assert.Equal(3, FirearmEnemyForceRules.ShotForceCap(FirearmEnemyForceRules.MidBandMeters, 9, 6, 3));
            Assert.Equal(3, FirearmEnemyForceRules.ShotForceCap(float.NaN, 9, 6, 3));
            Assert.Equal(6, FirearmEnemyForceRules.CapShotForce(9, 5f, 9, 6, 3));
            Assert.Equal(2, FirearmEnemyForceRules.CapShotForce(2, 5f, 9, 6, 3));
            Assert.Equal(0, FirearmEnemyForceRules.CapShotForce(-4, 1f, 9, 6, 3));
        }

        [Fact]
        public void RefusedReloadCommitsNothingAndCanOnlyLowerTheMagazine()
        {
            Assert.Equal(0, WeaponReloadGate.CommitCount(false, 5));
            Assert.Equal(5, WeaponReloadGate.CommitCount(true, 5));
            Assert.Equal(2, WeaponReloadGate.AcceptIncomingMagazine(false, 2, 6));
            Assert.Equal(1, WeaponReloadGate.AcceptIncomingMagazine(false, 2, 1));
            Assert.Equal(6, WeaponReloadGate.AcceptIncomingMagazine(true, 2, 6));
            Assert.False(WeaponReloadGate.EmptyTriggerStartsReload(true, false));
        }
    }
}
