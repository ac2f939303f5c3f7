/*
 * Lists ammo readout styles and where the readout text takes its font face from.
 */
namespace MelvoDex.HUD;

internal enum AmmoReadoutKind
{
    None,
    Magazine,
    FuelTank,
    RevMeter,
    ChargeMeter,
    StockShotgun,
}

internal enum AmmoTextFaceSource
{
    None,
    DistanceField,
    WeightCounter,
}
