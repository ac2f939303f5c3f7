using UnityEngine;
using MelvoDex.Weapons;

namespace MelvoDex.HUD
{
    /// <summary>
    /// Resolves the ammo readout for an item in hand: its kind, the loaded count, the size of
    /// the full bar and the ammo family. Component lookups go through small rotating tables so
    /// repeated asks for the same item do not search its components again.
    /// </summary>
    internal static class AmmoReadout
    {
        private const int TableSize = 8;

        internal static AmmoReadoutKind Read(GrabbableObject item, out int loaded, out int size, out WeaponAmmoType ammoType)
        {
            loaded = 0;
            size = 0;
            // On None the out values stay 0, 0 and ShotgunShells. Callers must go by the returned
            // kind, not ammoType.
            ammoType = WeaponAmmoType.ShotgunShells;
            if (item == null)
                return AmmoReadoutKind.None;

            if (item is CyviMexBase weapon)
            {
                var config = weapon.Config;
                var kind = AmmoReadoutRules.OfNative(config);
                // Rev meters and configs that yield None leave loaded and size at zero. Only
                // magazines and charge meters report counts here.
                if (kind == AmmoReadoutKind.Magazine || kind == AmmoReadoutKind.ChargeMeter)
                {
                    loaded = weapon.Magazine;
                    size = config.MagazineSize;
                    ammoType = config.AmmoType;
                }
                return kind;
            }

            if (item is ShotgunItem stock)
            {
                // A shotgun carrying the plugin's weapon component reports as a fuel tank. A plain
                // shotgun reports as StockShotgun with size 0, which TryHotbarAmmo later rejects.
                var clone = Clones.Of(stock);
                if (clone != null && clone.Config != null)
                {
                    // A shotgun carrying the plugin's own weapon reads the clone's tube size and ammo family.
                    loaded = stock.shellsLoaded;
                    size = clone.Config.MagazineSize;
                    ammoType = clone.Config.AmmoType;
                    return AmmoReadoutKind.FuelTank;
                }
                loaded = stock.shellsLoaded;
                ammoType = WeaponAmmoType.ShotgunShells;
                return AmmoReadoutKind.StockShotgun;
            }

            return AmmoReadoutKind.None;
        }

        /// <summary>
        /// Whether the stock shotgun HUD is shown for this shotgun; the decision belongs in
        /// <see cref="VanillaShellRules"/>.
        /// </summary>
        internal static bool StockShotgunShown(ShotgunItem shotgun) =>
            VanillaShellRules.StockShotgunHudVisible(VanillaShotgunShells.SharedPool,
                Clones.Of(shotgun) != null, VanillaShotgunShells.AmmoMatches(shotgun));

        /// <summary>The meter reading of a weapon that provides one, if any.</summary>
        internal static bool TryReadMeter(CyviMexBase weapon, out ChainsawHudReadout readout)
        {
            var source = MeterSources.Of(weapon);
            if (source != null && source.TryGetHudReadout(out readout))
                return true;
            readout = default(ChainsawHudReadout);
            return false;
        }

        private static readonly ComponentTable<ShotgunItem, CyviMexItem> Clones =
            new ComponentTable<ShotgunItem, CyviMexItem>();

        private static readonly ComponentTable<CyviMexBase, IChainsawHudSource> MeterSources =
            new ComponentTable<CyviMexBase, IChainsawHudSource>();

        /// <summary>
        /// A fixed-size rotating cache of component lookups: a hit returns the saved component, a
        /// miss overwrites the oldest entry.
        /// </summary>
        private sealed class ComponentTable<TKey, TValue> where TKey : Component
        {
            private int _next;
            private readonly TKey[] _keys = new TKey[TableSize];
            private readonly TValue[] _values = new TValue[TableSize];

            internal TValue Of(TKey key)
            {
                for (var i = 0; i < TableSize; i++)
                {
                    // Keys compare by reference through object, bypassing Unity's overloaded
                    // equality. A null lookup result is cached as well, so a missing component is
                    // not searched for again.
                    if ((object)_keys[i] == (object)key)
                        return _values[i];
                }
                var value = key.GetComponent<TValue>();
                var slot = _next;
                // Entries rotate through eight slots. A ninth distinct key overwrites slot 0, the
                // oldest entry.
                _next = (slot + 1) % TableSize;
                _keys[slot] = key;
                _values[slot] = value;
                return value;
            }
        }
    }
}
