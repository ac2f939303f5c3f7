/*
 * Lists reticle styles for the weapon classes and for pickup and interactable targets.
 */
namespace MelvoDex.Interactive.Feedback;

internal enum ReticleShape
{
    None,
    Pistol,
    Rifle,
    Marksman,
    Shotgun,
    Stream,
    Projectile,
    Pickup,
    Interactable,
    DisabledInteractable,
}
