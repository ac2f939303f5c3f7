/*
 * Checks the pure firearm rule functions directly with literal numbers, no engine or scene: fire
 * cadence windows and refire fades, distance-banded force caps, reload gates and plans, spread and
 * shot bloom, the per-enemy fractional force bank, trigger resolution, and rocket launch and
 * detonation rulings. Most calls are static and stateless, so each assert stands on its own
 * numbers. WeaponAccuracy's shot bloom is static state, and the spread test relies on switching
 * weapons to reset it.
 */
using MelvoDex.Weapons;
using Xunit;

namespace BetterArmory.Tests
{
    public class FirearmRulesTests
    {
        [Fact]
        public void CadenceWindowIsTheLongestOfIntervalCycleAndDelays()
        {
            // The window is the longest of interval, cycle and delays: here the bolt cycle beats
            // both 0.1 and the 0.5 delay.
            Assert.Equal(WeaponFireCadence.Kar98KBoltCycleSeconds,
                WeaponFireCadence.ResolveWindowSeconds(0.1f, WeaponFireCadence.Kar98KBoltCycleSeconds, new[] { 0.5f }));
            // With the cycle at -1 the longest delay, 0.7, wins; with no delays at all the 0.1
            // interval is the window.
            Assert.Equal(0.7f, WeaponFireCadence.ResolveWindowSeconds(0.1f, -1f, new[] { 0.5f, 0.7f }));
            Assert.Equal(0.1f, WeaponFireCadence.ResolveWindowSeconds(0.1f, -1f, null));
        }

        [Fact]
        public void CadenceGateNeverMovesTheNextShotEarlierAndOpensAtTheExactTime()
        {
            // The next time is the later of the current gate and now plus window: 9.5 + 0.2 = 9.7
            // is earlier than 10, so 10 stays; against a gate of 9 it moves to 9.7.
            Assert.Equal(10f, WeaponFireCadence.NextFireTime(10f, 9.5f, 0.2f));
            Assert.Equal(9.7f, WeaponFireCadence.NextFireTime(9f, 9.5f, 0.2f), 4);
            // The gate opens at exactly the scheduled time, not a hair before it.
            Assert.True(WeaponFireCadence.CanFire(10f, 10f));
            Assert.False(WeaponFireCadence.CanFire(9.99f, 10f));
            Assert.Equal(0f, WeaponFireCadence.RefireHoldSeconds(new[] { 0.3f }, 1));
            // The refire gain falls in a line from 1 at 0 s to 0 at 0.08 s, so 0.04 s gives 0.5.
            Assert.Equal(1f, WeaponFireCadence.RefireFadeGain(0f));
            Assert.Equal(0.5f, WeaponFireCadence.RefireFadeGain(0.04f), 4);
            Assert.Equal(0f, WeaponFireCadence.RefireFadeGain(0.08f));
        }

        [Fact]
        public void ShotForceIsCappedByTheDistanceBandOfTheNearestHit()
        {
            // Caps are given near, mid, far as 9, 6, 3: 3.69 m is inside the near band, and each
            // band's boundary already belongs to the next band out.
            Assert.Equal(9, FirearmEnemyForceRules.ShotForceCap(3.69f, 9, 6, 3));
            Assert.Equal(6, FirearmEnemyForceRules.ShotForceCap(FirearmEnemyForceRules.NearBandMeters, 9, 6, 3));
            Assert.Equal(3, FirearmEnemyForceRules.ShotForceCap(FirearmEnemyForceRules.MidBandMeters, 9, 6, 3));
            // A NaN distance falls to the farthest, smallest cap.
            Assert.Equal(3, FirearmEnemyForceRules.ShotForceCap(float.NaN, 9, 6, 3));
            // A force of 9 at 5 m is cut to the mid cap of 6; 2 is under the cap and passes; a
            // negative force becomes 0.
            Assert.Equal(6, FirearmEnemyForceRules.CapShotForce(9, 5f, 9, 6, 3));
            Assert.Equal(2, FirearmEnemyForceRules.CapShotForce(2, 5f, 9, 6, 3));
            Assert.Equal(0, FirearmEnemyForceRules.CapShotForce(-4, 1f, 9, 6, 3));
        }

        [Fact]
        public void RefusedReloadCommitsNothingAndCanOnlyLowerTheMagazine()
        {
            // A refused reload commits nothing; an accepted one commits the whole count.
            Assert.Equal(0, WeaponReloadGate.CommitCount(false, 5));
            Assert.Equal(5, WeaponReloadGate.CommitCount(true, 5));
            // When not accepted, the incoming magazine is taken only if it is lower: 2 against 6
            // stays 2, 2 against 1 drops to 1.
            Assert.Equal(2, WeaponReloadGate.AcceptIncomingMagazine(false, 2, 6));
            Assert.Equal(1, WeaponReloadGate.AcceptIncomingMagazine(false, 2, 1));
            Assert.Equal(6, WeaponReloadGate.AcceptIncomingMagazine(true, 2, 6));
            Assert.False(WeaponReloadGate.EmptyTriggerStartsReload(true, false));
        }
            [Fact]
        public void FireIntervalComesFromRoundsPerMinuteElseTheCooldownAndARefireFadesOnlyEarlierCues()
        {
            // 60 / 750 = 0.08 s; rounds per minute take precedence over the 0.7 s cooldown.
            Assert.Equal(0.08f, new WeaponConfig { RoundsPerMinute = 750f, FireCooldownSeconds = 0.7f }.ResolveFireInterval(), 4);
            Assert.Equal(0.7f, new WeaponConfig { FireCooldownSeconds = 0.7f }.ResolveFireInterval(), 4);
            // A negative cooldown with no rounds per minute resolves to a zero interval.
            Assert.Equal(0f, new WeaponConfig { FireCooldownSeconds = -1f }.ResolveFireInterval());
            // A pending cue is cancelled only if it falls strictly before the refire: equal times
            // keep it.
            Assert.True(WeaponFireCadence.RefireCancelsPendingCue(0.1f, 0.2f));
            Assert.False(WeaponFireCadence.RefireCancelsPendingCue(0.2f, 0.2f));
            // The fade delay is 0.3 − 0.1 = 0.2 and never goes below 0.
            Assert.Equal(0.2f, WeaponFireCadence.RefireFadeDelaySeconds(0.3f, 0.1f), 4);
            Assert.Equal(0f, WeaponFireCadence.RefireFadeDelaySeconds(0.3f, 0.5f));
        }

        [Fact]
        public void SpreadIsTheAuthoredConeAndShotBloomGrowsPerShotUpToItsCap()
        {
            // A null config or a negative spread gives no cone at all.
            Assert.Equal(0f, WeaponAccuracy.BaseHalfAngleDegrees(null));
            Assert.Equal(0f, WeaponAccuracy.BaseHalfAngleDegrees(new WeaponConfig { SpreadDegrees = -3f }));
            // A continuous stream does not use its authored 20 degrees as its half-angle; it comes
            // out at 6.42.
            Assert.Equal(6.42f, WeaponAccuracy.BaseHalfAngleDegrees(new WeaponConfig { FireMode = WeaponFireMode.ContinuousStream, SpreadDegrees = 20f }), 2);
            // A remote holder's shot takes the bare cone: their bloom is not replicated.
            Assert.Equal(WeaponCatalog.Revolver.SpreadDegrees, WeaponAccuracy.Sample(null, WeaponCatalog.Revolver));

            // The bloom is static and kept for one weapon: a shot from another weapon restarts it
            // at one step.
            WeaponAccuracy.OnShotFired(WeaponCatalog.HeavyShotgun);
            WeaponAccuracy.OnShotFired(WeaponCatalog.Revolver);      // another weapon starts from zero
            Assert.Equal(WeaponCatalog.Revolver.ShotBloomPerShotDegrees, WeaponAccuracy.ShotBloomDegrees, 4);
            // Six revolver shots in all reach ShotBloomMaxDegrees and the bloom stays there.
            for (int i = 0; i < 5; i++)
                WeaponAccuracy.OnShotFired(WeaponCatalog.Revolver);
            Assert.Equal(WeaponCatalog.Revolver.ShotBloomMaxDegrees, WeaponAccuracy.ShotBloomDegrees, 4);

            Assert.Equal(82f, WeaponAccuracy.HalfAngleToViewRadius(5f, 1080f, 60f), 0);
            // A zero half-angle maps to a zero radius on screen.
            Assert.Equal(0f, WeaponAccuracy.HalfAngleToViewRadius(0f, 1080f, 60f));
        }

        [Fact]
        public void FractionalForceIsBankedPerEnemyRestoredWhenRefusedAndPrunedWhenGone()
        {
            // Fractional force is banked per key: 0.4 + 0.4 = 0.8 yields nothing; the third 0.4
            // brings it to 1.2, yielding 1, and previous reports the 0.8 held before.
            var carry = new EnemyForceCarry<string>();
            Assert.Equal(0, carry.Consume("dog", 0.4f));
            Assert.Equal(0, carry.Consume("dog", 0.4f));
            Assert.Equal(1, carry.Consume("dog", 0.4f, out float previous));
            Assert.Equal(0.8f, previous, 4);
            // Restore puts the bank back to 0.8 as if the refused hit never happened; the next 0.2
            // makes exactly 1 and empties the entry, so Count drops to 0.
            carry.Restore("dog", previous);                             // the hit was refused
            Assert.Equal(1, carry.Consume("dog", 0.2f));                 // 0.8 + 0.2 is exactly one, nothing left
            Assert.Equal(0, carry.Count);
            // A NaN amount yields nothing; bug and crawler each bank 0.5.
            Assert.Equal(0, carry.Consume("bug", float.NaN));
            Assert.Equal(0, carry.Consume("bug", 0.5f));
            Assert.Equal(0, carry.Consume("crawler", 0.5f));
            // Prune drops every key the predicate matches and returns how many it removed, here
            // bug only, leaving crawler.
            Assert.Equal(1, carry.Prune(key => key == "bug"));
            Assert.Equal(1, carry.Count);
        }

        [Fact]
        public void TriggerChecksTheMagazineBeforeTheSafetyAndReloadPlansDrawUpToTheHole()
        {
            // An empty magazine is judged first, so the same two flags that give StartReload at 0
            // rounds give DryClick at 3.
            Assert.Equal(WeaponTriggerAction.StartReload, RocketRules.ResolveTrigger(0, true, true));
            Assert.Equal(WeaponTriggerAction.DryClick, RocketRules.ResolveTrigger(0, false, false));
            Assert.Equal(WeaponTriggerAction.DryClick, RocketRules.ResolveTrigger(3, true, true));
            Assert.Equal(WeaponTriggerAction.Fire, RocketRules.ResolveTrigger(3, false, false));

            // A full magazine (4 of 4) has no plan and returns -1.
            Assert.Equal(-1, RocketRules.ResolveReloadPlan(4, 4, true, false, 10, out _));
            // The hole is 4 − 1 = 3, but a reserve of 2 limits the draw to 2, and nothing is
            // ejected.
            Assert.Equal(2, RocketRules.ResolveReloadPlan(4, 1, true, false, 2, out int ejected));
            Assert.Equal(0, ejected);
            // With the third flag false the plan draws only 1, though a reserve of 9 could fill
            // the hole of 3.
            Assert.Equal(1, RocketRules.ResolveReloadPlan(4, 1, false, false, 9, out _));
            Assert.Equal(0, RocketRules.ResolveReloadPlan(4, 1, true, false, 0, out _));
            // A revolver gives its unspent rounds back first, then fills from the whole stock.
            Assert.Equal(6, RocketRules.ResolveReloadPlan(6, 4, true, true, 10, out ejected));
            Assert.Equal(4, ejected);
            Assert.Equal(5, RocketRules.ResolveReloadPlan(6, 4, true, true, 1, out ejected));
            // With an empty reserve nothing is drawn and nothing ejected, so the rounds stay in
            // the cylinder.
            Assert.Equal(0, RocketRules.ResolveReloadPlan(6, 4, true, true, 0, out ejected));
            Assert.Equal(0, ejected);

            WeaponConfig shotgun = WeaponCatalog.HeavyShotgun;
            // A shell-by-shell reload costs start plus one beat per round plus end; asking for 0
            // rounds costs the same as 1.
            Assert.Equal(shotgun.ReloadStartSeconds + 2 * shotgun.ReloadPerRoundSeconds + shotgun.ReloadEndSeconds,
                shotgun.ResolveReloadDuration(false, 2), 4);
            Assert.Equal(shotgun.ResolveReloadDuration(false, 1), shotgun.ResolveReloadDuration(false, 0));
            // With the first flag true the flat ReloadSeconds of 3 is used, ignoring the start
            // beat and the round count.
            Assert.Equal(3f, new WeaponConfig { ReloadSeconds = 3f, ReloadStartSeconds = 1f }.ResolveReloadDuration(true, 4));
        }

        [Fact]
        public void RocketLaunchIsRefusedForABadHolderAimOriginOrRateAndTheBlastSparesOnlyTheShooter()
        {
            // Fixes every argument but the holder flag, aim z, origin distance and time since the
            // last launch; the defaults are accepted.
            RocketLaunchVerdict Launch(bool holds = true, float dirZ = 1f, float originDistance = 3f, float since = 0.5f) =>
                RocketRules.ValidateLaunch(true, true, false, false, holds, true, 0f, 1.6f, 0f, 0f, 0f, dirZ, originDistance, since);
            Assert.Equal(RocketLaunchVerdict.Accept, Launch());
            // Holder validity is checked before the aim, so a NaN aim still reports HolderInvalid.
            Assert.Equal(RocketLaunchVerdict.HolderInvalid, Launch(holds: false, dirZ: float.NaN));
            Assert.Equal(RocketLaunchVerdict.AimInvalid, Launch(dirZ: float.NaN));
            Assert.Equal(RocketLaunchVerdict.AimInvalid, Launch(dirZ: 0.5f));
            // An origin 3 m from the eye is allowed, 3.01 m is not; 0.49 s after the last launch
            // is too soon, against 0.5 s.
            Assert.Equal(RocketLaunchVerdict.OriginTooFar, Launch(originDistance: 3.01f));
            Assert.Equal(RocketLaunchVerdict.TooSoon, Launch(since: 0.49f));

            // The shooter's own client spawns the explosion, suppresses its local self damage and
            // applies the direct hit as the local player.
            RocketDetonationPlan own = RocketRules.ResolveDetonation(true, false, true, true, false, true, false);
            Assert.True(own.SpawnExplosion && own.SuppressLocalSelfDamage && own.ApplyDirectHit && own.DirectHitAttackerIsLocalPlayer);
            RocketDetonationPlan other = RocketRules.ResolveDetonation(true, false, false, true, false, true, false);
            Assert.True(other.SpawnExplosion);
            Assert.False(other.SuppressLocalSelfDamage || other.ApplyDirectHit);
            // When the shooter is gone the server applies the direct hit itself.
            Assert.True(RocketRules.ResolveDetonation(true, false, false, false, false, true, true).ApplyDirectHit);   // shooter gone: the server hits
            // With the second flag set the explosion is not spawned again.
            Assert.False(RocketRules.ResolveDetonation(true, true, true, true, false, true, true).SpawnExplosion);     // once only
        }
    }
}
