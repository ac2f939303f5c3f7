// Stand-in for the ZENRIRIXCore plug-in: HUD theme packages and the surface slots that paint them onto a view's root.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace ZENRIRIXCompany.Experience.UITheme
{
    // The installed theme packages come from this plug-in's config file: one RRGGBB tint a surface, empty for none, and
    // whether the themes ask for the compact ammo rows.
    [BepInPlugin("com.zenririx.core", "ZENRIRIXCore", "1.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (HudSurface surface in Enum.GetValues(typeof(HudSurface)))
            {
                string tint = Config.Bind("HUD Themes", surface.ToString(), "", "Theme tint RRGGBB, empty for the stock look").Value;
                if (tint.Length > 0)
                {
                    uint rgb = Convert.ToUInt32(tint, 16);
                    HudThemePackages.Install(surface, new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f));
                }
            }
            HudAmmoReadout.CompactRows = Config.Bind("HUD Themes", "Compact Ammo Rows", false, "The themes ask for the compact ammo and throwable rows");
        }
    }

    public static class UiThemeState
    {
    }

    public enum HudSurface
    {
        AmmoRow = 20
    }

    public enum HudMotionCue
    {
        None,
        Pulse
    }

    public static class HudThemePackages
    {
        private static readonly Dictionary<HudSurface, Color> Packages = new Dictionary<HudSurface, Color>();

        public static event Action Changed;

        internal static void Install(HudSurface surface, Color tint)
        {
            Packages[surface] = tint;
            Changed?.Invoke();
        }

        internal static void Remove(HudSurface surface)
        {
            if (Packages.Remove(surface))
            {
                Changed?.Invoke();
            }
        }

        internal static bool TryGet(HudSurface surface, out Color tint) => Packages.TryGetValue(surface, out tint);
    }

    public class HudSurfaceAttachment
    {
        private const float PulseSeconds = 0.25f;

        // The span the cue plays for.
        public float Play(HudMotionCue cue) => cue == HudMotionCue.Pulse ? PulseSeconds : 0f;
    }

    // Paints the surface's installed package onto every graphic under the bound root; the view's own colours come
    // back when the package is cleared or the slot unbound.
    public class HudSurfaceSlot
    {
        private readonly HudSurface _surface;
        private Transform _root;
        private Color? _painted;
        private readonly Dictionary<Graphic, (Color Stock, Color Ink)> _looks = new Dictionary<Graphic, (Color, Color)>();

        public HudSurfaceSlot(HudSurface surface) => _surface = surface;

        public bool IsThemed => _root != null && _painted.HasValue;

        public HudSurfaceAttachment Attachment { get; private set; }

        public void Bind(Transform root)
        {
            Restore();
            _root = root;
            _painted = null;
            SyncIfChanged();
        }

        public void SyncIfChanged()
        {
            Color? tint = HudThemePackages.TryGet(_surface, out Color installed) ? installed : null;
            if (tint != _painted)
            {
                Refresh();
            }
        }

        public void Refresh()
        {
            Color? before = _painted;
            _painted = HudThemePackages.TryGet(_surface, out Color tint) ? tint : null;
            Attachment = _root != null && _painted.HasValue ? Attachment ?? new HudSurfaceAttachment() : null;
            if (_root == null || !_painted.HasValue)
            {
                Restore();
                return;
            }
            foreach (Graphic graphic in _root.GetComponentsInChildren<Graphic>(true))
            {
                // A colour the view painted since the last pass is its new own colour.
                Color stock = _looks.TryGetValue(graphic, out var look) && graphic.color == look.Ink ? look.Stock : graphic.color;
                _looks[graphic] = (stock, new Color(tint.r, tint.g, tint.b, stock.a));
                graphic.color = _looks[graphic].Ink;
            }
            if (before != _painted)
            {
                Console.WriteLine("[ZENRIRIXCore] HUD surface " + _surface + " themed on " + _root.name);
            }
        }

        public void Unbind()
        {
            Restore();
            _root = null;
            _painted = null;
            Attachment = null;
        }

        private void Restore()
        {
            foreach (var look in _looks)
            {
                if (look.Key != null && look.Key.color == look.Value.Ink)
                {
                    look.Key.color = look.Value.Stock;
                }
            }
            _looks.Clear();
        }
    }
}
