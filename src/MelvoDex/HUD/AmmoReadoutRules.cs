using MelvoDex.Weapons;

namespace MelvoDex.HUD
{
    /// <summary>
    /// Pure rules of the held-ammo readout, kept free of every Unity reference.
    /// </summary>
    internal static class AmmoReadoutRules
    {
        internal const int PercentScale = 100;
        internal const string DefaultReloadLabel = "R";

        /// <summary>
        /// The kind of readout a native config asks for, decided by its fire mode. A magazine
        /// hidden by design shows no readout.
        /// </summary>
        internal static AmmoReadoutKind OfNative(WeaponConfig config)
        {
            if (config == null)
                return AmmoReadoutKind.None;
            // Each fire mode maps to one kind. HidesMagazineHud is consulted only for modes not
            // matched above.
            if (config.FireMode == WeaponFireMode.Melee)
                return AmmoReadoutKind.RevMeter;
            if (config.FireMode == WeaponFireMode.ExtinguisherStream)
                return AmmoReadoutKind.ChargeMeter;
            if (config.FireMode == WeaponFireMode.MeleeSwing)
                return AmmoReadoutKind.None;
            return config.HidesMagazineHud ? AmmoReadoutKind.None : AmmoReadoutKind.Magazine;
        }

        /// <summary>
        /// The count shown and the full bar's scale. Charge meters show their supply as a
        /// percentage. Fails when there is no nonzero size to scale the bar by.
        /// </summary>
        internal static bool TryHotbarAmmo(AmmoReadoutKind kind, int loaded, int size, out int rounds, out int capacity)
        {
            // A size below 1 fails every kind, which also rejects rev meters and the stock
            // shotgun. There is then no bar scale to divide by.
            if (size >= 1 && AnswersLoadedCount(kind))
            {
                rounds = loaded;
                capacity = size;
                return true;
            }
            if (size >= 1 && kind == AmmoReadoutKind.ChargeMeter)
            {
                // The charge supply is shown as a percentage on a fixed 100 scale, whatever the
                // tank size.
                rounds = ExtinguisherRules.Percent(loaded);
                capacity = PercentScale;
                return true;
            }
            rounds = 0;
            capacity = 0;
            return false;
        }

        /// <summary>
        /// The ammo family whose spare supply the reserve shows: magazines and fuel tanks use
        /// their own family, the stock shotgun uses shotgun shells only while its stock HUD is shown.
        /// </summary>
        internal static bool TryHotbarSpareFamily(AmmoReadoutKind kind, bool stockShotgunShown,
            WeaponAmmoType ammoType, out WeaponAmmoType family)
        {
            // Magazines and fuel tanks report their own family. Rev and charge meters never offer
            // a spare count.
            if (AnswersLoadedCount(kind))
            {
                family = ammoType;
                return true;
            }
            var spareOffered = kind == AmmoReadoutKind.StockShotgun && stockShotgunShown;
            family = spareOffered ? WeaponAmmoType.ShotgunShells : default(WeaponAmmoType);
            return spareOffered;
        }

        /// <summary>
        /// A negative reserve is shown as zero.
        /// </summary>
        internal static int HotbarSpareCount(int reserve) => reserve < 0 ? 0 : reserve;

        /// <summary>
        /// Whether the kind shows a loaded count against a size.
        /// </summary>
        private static bool AnswersLoadedCount(AmmoReadoutKind kind) =>
            kind == AmmoReadoutKind.Magazine || kind == AmmoReadoutKind.FuelTank;

        /// <summary>
        /// The upper-cased last segment of a binding path, or an empty string for none.
        /// </summary>
        internal static string KeyLeaf(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            var slash = path.LastIndexOf('/');
            // A path ending in '/' has no leaf and is upper-cased whole. For example,
            // "<Keyboard>/r" gives "R".
            var leaf = slash >= 0 && slash < path.Length - 1 ? path.Substring(slash + 1) : path;
            return leaf.ToUpperInvariant();
        }

        /// <summary>
        /// Only null falls back to "R". An empty path gives an empty label.
        /// </summary>
        internal static string HotbarReloadLabel(string bindingPath) =>
            bindingPath == null ? DefaultReloadLabel : KeyLeaf(bindingPath);
    }
}
