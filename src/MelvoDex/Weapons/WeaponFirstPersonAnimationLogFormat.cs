/*
 * Formats Unity vectors and floats for log text: invariant culture with at most three decimals and
 * trailing zeros dropped, so 1.5 prints "1.5" and 2 prints "2".
 */
namespace MelvoDex.Weapons;

internal static class WeaponFirstPersonAnimationLogFormat
{
    internal static string Vector(UnityEngine.Vector3 vector)
    {
        return "(" + Float(vector.x) + "," + Float(vector.y) + "," + Float(vector.z) + ")";
    }

    internal static string VectorCsv(UnityEngine.Vector3 vector)
    {
        return Float(vector.x) + "," + Float(vector.y) + "," + Float(vector.z);
    }

    internal static string Float(float number)
    {
        return number.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }
}
