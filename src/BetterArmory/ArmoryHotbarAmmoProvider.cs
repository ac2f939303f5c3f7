/*
 * Answers hotbar ammo queries through one shared Instance. Each query reads the item's ammo kind
 * through AmmoReadout. Unpocketed RevMeter items go to the chainsaw meter rules, and all other
 * items go to AmmoReadoutRules. Spare counts come from the ammo reserve, which Reserve re-reads
 * from AmmoReserve.Local when Resolved is null or once SaveKeyCheckSeconds have passed. Key labels
 * come from two caches keyed by the current reload binding path and the grenade key.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using MelvoDex.HUD;
using MelvoDex.Weapons;
using MelvoDex.Weapons.Patches;

namespace BetterArmory
{
    internal sealed class ArmoryHotbarAmmoProvider
    {
        internal static ArmoryHotbarAmmoProvider Instance { get; } = new ArmoryHotbarAmmoProvider();

        private const float SaveKeyCheckSeconds = 0.1f;

        private readonly KeyLabelCache<string> _reloadKey = new KeyLabelCache<string>(
            static () => WeaponReloadInput.BindingPath, AmmoReadoutRules.HotbarReloadLabel);
        private readonly KeyLabelCache<int> _throwKey = new KeyLabelCache<int>(
            static () => Plugin.GetGrenadeKey() is { } key ? (int)key : -1,
            static token => Plugin.FormatKeyLabel(token >= 0 ? (Key)token : (Key?)null, string.Empty));
        private float _nextSaveKeyCheckAt;

        public bool TryGetHotbarAmmo(GrabbableObject item, out int rounds, out int capacity)
        {
            var kind = AmmoReadout.Read(item, out rounds, out capacity, out _);
            if (TryReadHeldMeter(kind, item, out var meter))
            {
                // A meter readout replaces the rounds and capacity from the first read.
                return ChainsawRules.TryHotbarMeter(in meter, out rounds, out capacity);
            }

            return AmmoReadoutRules.TryHotbarAmmo(kind, rounds, capacity, out rounds, out capacity);
        }

        public bool TryGetHotbarSpare(GrabbableObject item, out int spare)
        {
            var kind = AmmoReadout.Read(item, out _, out _, out var family);
            bool applicable = AmmoReadoutRules.TryHotbarSpareFamily(
                kind, kind == AmmoReadoutKind.StockShotgun && AmmoReadout.StockShotgunShown((ShotgunItem)item), family, out var ammoFamily);
            // When no family applies, the reserve is not read and spare is 0.
            spare = applicable ? AmmoReadoutRules.HotbarSpareCount(Reserve().Get(ammoFamily)) : 0;
            return applicable;
        }

        public bool TryGetHotbarPull(GrabbableObject item, out int landed, out int needed)
        {
            var kind = AmmoReadout.Read(item, out _, out _, out _);
            if (TryReadHeldMeter(kind, item, out var meter))
            {
                return ChainsawRules.TryHotbarPull(in meter, out landed, out needed);
            }

            landed = 0;
            needed = 0;
            return false;
        }

        public bool TryGetHotbarThrowable(out Sprite icon, out int count, out bool held)
        {
            return AmmoCounterHud.TryGetThrowable(out icon, out count, out held);
        }

        public bool TryGetHotbarKeys(out string reload, out string throwKey)
        {
            // UnscaledTime: the cache's window must hold while time runs slowed or stopped.
            var now = Time.unscaledTime;
            reload = _reloadKey.Get(now);
            throwKey = _throwKey.Get(now);
            return true;
        }

        private static bool TryReadHeldMeter(AmmoReadoutKind kind, GrabbableObject item, out ChainsawHudReadout meter)
        {
            meter = new ChainsawHudReadout();
            // Short-circuiting limits the CyviMexBase cast to unpocketed RevMeter items. On
            // false, meter is a default readout.
            return kind == AmmoReadoutKind.RevMeter && !item.isPocketed && AmmoReadout.TryReadMeter((CyviMexBase)item, out meter);
        }

        private AmmoReserveData Reserve()
        {
            var resolved = AmmoReserve.Resolved;
            var now = Time.unscaledTime;
            // Example: after a refresh at time 5.0 the next check is due at 5.1, so a call at 5.05
            // reuses Resolved unless it is null.
            if (resolved == null || now >= _nextSaveKeyCheckAt)
            {
                resolved = AmmoReserve.Local;
                _nextSaveKeyCheckAt = now + SaveKeyCheckSeconds;
            }

            return resolved;
        }
    }
}
