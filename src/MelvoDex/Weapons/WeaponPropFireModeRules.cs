/*
 * Picks how a weapon prop's animator is fired: state plays unless the world prop uses triggers,
 * where FireOut wins over Fire.
 */
namespace MelvoDex.Weapons;

internal static class WeaponPropFireModeRules
{
    internal static WeaponPropFireMode Choose(bool worldPropUsesTriggers, bool hasFireOutTrigger, bool hasFireTrigger)
    {
        if (!worldPropUsesTriggers) return WeaponPropFireMode.PlayState;
        if (hasFireOutTrigger) return WeaponPropFireMode.FireOutTrigger;
        return hasFireTrigger ? WeaponPropFireMode.FireTrigger : WeaponPropFireMode.PlayState;
    }
}
