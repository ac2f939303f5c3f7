using System;

namespace MelvoDex.UITheme;

/*
 * One HUD view's holder for a Core HUD theme slot. Holds nothing until a view binds a root; then
 * live Core packages on that surface are painted onto the bound root and repainted when they change.
 * A view swapping what it shows just binds its new root; binding a null root unbinds.
 *
 * Every Core call goes through OptionalHudSurfaces.CurrentApi inside a try/catch, so the theme can
 * never cascade into the HUD: a failed handle degrades only that handle to its stock look.
 */
internal sealed class OptionalHudSurfaceSlot
{
    /// <summary>
    /// Null until the first successful Bind, and reset to null by Fail and Release; LiveApi gates
    /// every other call on it.
    /// </summary>
    private object? _slot;
    /// <summary>
    /// Once set, Bind returns early and LiveApi yields nothing. Only Release clears it.
    /// </summary>
    private bool _failed;

    internal OptionalHudSurfaceSlot(int surface) => Surface = surface;

    internal int Surface { get; }

    // Unresolved API, a failed handle, or an unbound slot all read as stock.
    internal bool IsThemed
    {
        get
        {
            OptionalHudSurfaces.CoreSlotApi? api = LiveApi();
            if (api == null)
                return false;
            try
            {
                // LiveApi returns an API only while _slot is set.
                return api.IsThemed(_slot!);
            }
            catch (Exception ex)
            {
                Fail("IsThemed", ex);
                return false;
            }
        }
    }

    // One reusable root argument array per handle; Core reads it synchronously.
    private readonly object[] _rootArgument = new object[1];

    internal void Bind(object root)
    {
        // A null root means unbind, not bind.
        if (root == null)
        {
            Unbind();
            return;
        }
        if (_failed)
            return;
        // Bind is the one path that calls ResolveApi, so the first bind triggers resolution; the
        // other calls only read CurrentApi.
        OptionalHudSurfaces.CoreSlotApi? api = OptionalHudSurfaces.ResolveApi();
        if (api == null)
            return;
        // The surface is checked only before the slot exists. Rebinding an existing slot skips the
        // check.
        if (_slot == null && !api.DefinesSurface(Surface))
        {
            _failed = true;
            // Only possible against a Core whose surface table trails this mod's.
            OptionalHudSurfaces.Warn?.Invoke(
                $"ZENRIRIXCore has no HUD surface {Surface}; that view keeps its stock look until ZENRIRIXCore is updated."
            );
            return;
        }
        try
        {
            // One Core slot per handle, created once and reused across rebinds.
            _slot ??= api.NewSlot(Surface);
            _rootArgument[0] = root;
            api.Bind(_slot, _rootArgument);
        }
        catch (Exception ex)
        {
            Fail("Bind", ex);
        }
        finally
        {
            // Cleared in finally so the shared array does not keep the old root reachable.
            _rootArgument[0] = null!;
        }
    }

    internal void Refresh()
    {
        OptionalHudSurfaces.CoreSlotApi? api = LiveApi();
        if (api == null)
            return;
        try
        {
            api.Refresh(_slot!);
        }
        catch (Exception ex)
        {
            Fail("Refresh", ex);
        }
    }

    internal void Unbind()
    {
        OptionalHudSurfaces.CoreSlotApi? api = LiveApi();
        if (api == null)
            return;
        try
        {
            api.Unbind(_slot!);
        }
        catch (Exception ex)
        {
            Fail("Unbind", ex);
        }
    }

    // Repaints only on a package-set change.
    internal void SyncIfChanged()
    {
        OptionalHudSurfaces.CoreSlotApi? api = LiveApi();
        if (api == null)
            return;
        try
        {
            api.SyncIfChanged(_slot!);
        }
        catch (Exception ex)
        {
            Fail("SyncIfChanged", ex);
        }
    }

    // Plays one declared motion cue; see Play on the API for the returned span.
    internal float Play(int cue)
    {
        OptionalHudSurfaces.CoreSlotApi? api = LiveApi();
        if (api == null)
            return 0f;
        try
        {
            return api.Play(_slot!, cue);
        }
        catch (Exception ex)
        {
            Fail("Play", ex);
            return 0f;
        }
    }

    // Shutdown teardown: unbinds and clears the slot. Wrapped like every other Core call, so a Core
    // whose signatures moved degrades to a warning rather than cascading out of shutdown.
    internal void Release()
    {
        object? slot = _slot;
        OptionalHudSurfaces.CoreSlotApi? api = OptionalHudSurfaces.CurrentApi;
        // State is reset before calling Core, so the handle can bind again after a later resolve
        // even if Unbind throws.
        _slot = null;
        _failed = false;
        if (slot == null || api == null)
            return;
        try
        {
            api.Unbind(slot);
        }
        catch (Exception ex)
        {
            OptionalHudSurfaces.Warn?.Invoke(
                $"{OptionalHudSurfaces.Tag}HUD theme slot for surface {Surface} failed in Unbind at shutdown ({OptionalHudSurfaces.Describe(ex)}); that view's theme attachment is dropped without release; check the ZENRIRIXCore version."
            );
        }
    }

    /// <summary>
    /// Null for an unbound or failed handle, and while the API is unresolved.
    /// </summary>
    private OptionalHudSurfaces.CoreSlotApi? LiveApi() =>
        _slot != null && !_failed ? OptionalHudSurfaces.CurrentApi : null;

    private void Fail(string operation, Exception ex)
    {
        // The slot is captured before clearing, so the best-effort Unbind below can still reach
        // it.
        object? slot = _slot;
        _failed = true;
        _slot = null;
        OptionalHudSurfaces.Warn?.Invoke(
            $"HUD theme slot for surface {Surface} failed in {operation} ({OptionalHudSurfaces.Describe(ex)}); that view keeps its stock look."
        );
        // Best-effort: if Core is the thing that broke, it cannot be asked, and the handle simply
        // stays dead on its stock view.
        OptionalHudSurfaces.CoreSlotApi? api = OptionalHudSurfaces.CurrentApi;
        if (slot == null || api == null)
            return;
        try
        {
            api.Unbind(slot);
        }
        catch
        {
        }
    }
}
