/*
 * Enums for hit feedback: why a cosmetic enemy hit is skipped, the kind and route of a hit
 * confirm, host slow-effect decisions, impact materials, and flag traits for mark anchors.
 */
using System;

namespace MelvoDex.Weapons;

internal enum EnemyHitCosmeticReason
{
    None,
    NoHittable,
    GroundedOnly,
    NoMainScript,
}

/// <summary>
/// Starts at 1, so zero is not a named kind.
/// </summary>
internal enum HitConfirmKind : byte
{
    Melee = 1,
    Chainsaw,
    Fire,
    Gun,
}

internal enum HitConfirmRoute : byte
{
    Skip,
    PulseLocal,
    SendToAttacker,
}

internal enum HostSlowVerdict
{
    Keep,
    Send,
    RemoveExpired,
    RemoveDead,
}

internal enum ImpactMaterial
{
    Neutral,
    Flesh,
    Insect,
    Metal,
    Ethereal,
    Inert,
}

[Flags]
internal enum MarkAnchorTraits : byte
{
    None = 0,
    ImpactSurface = 1,
    Rigidbody = 2,
    Grabbable = 4,
    Enemy = 8,
    Player = 16,
    Hazard = 32,
}
