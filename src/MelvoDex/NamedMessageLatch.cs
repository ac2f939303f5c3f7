namespace MelvoDex;

/// <summary>
/// Remembers which messaging instance a named-message handler was registered on,
/// so registration happens at most once per instance.
/// </summary>
internal sealed class NamedMessageLatch
{
    private object _registeredOn;

    internal bool IsArmed => _registeredOn != null;

    /// <summary>
    /// True when <paramref name="messaging"/> is set, no shutdown is in progress, and it is
    /// not the instance already registered on; it then becomes the registered instance.
    /// </summary>
    internal bool TryArm(object messaging, bool shutdownInProgress)
    {
        if (messaging == null || shutdownInProgress)
        {
            return false;
        }

        // Matching is by reference: the same instance again gives false, while a different
        // instance replaces the old one and gives true.
        if (ReferenceEquals(_registeredOn, messaging))
        {
            return false;
        }

        _registeredOn = messaging;
        return true;
    }

    internal void Disarm()
    {
        // After this, the same instance can be armed again.
        _registeredOn = null;
    }
}
