/*
 * Draws a client-side crosshair, hit marker and interaction reticle on the HUD canvas, and can
 * hide or fade the game's own cursor icon while an interaction target is shown. Callers drive it
 * through static entry points: UpdateWeaponState picks a weapon shape, CaptureInteractionState
 * snapshots the vanilla cursor and picks a target shape, and PulseHit starts the hit marker; these
 * may lazily create one shared instance under the player screen canvas. The entry points only set
 * request flags, shapes and timestamps, while Update fades alphas toward their targets, derives
 * the crosshair radius and rebuilds a pool of 16 image segments each frame. When nothing is
 * visible the object deactivates itself, and cursor suppression is undone before any capture is
 * dropped, cleared or destroyed.
 */
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace MelvoDex.Interactive.Feedback
{
    /// <summary>
    /// Client-local lightweight crosshair overlay layered above vanilla HUD elements.
    /// </summary>
    internal sealed class CombatReticleHud : MonoBehaviour
    {
        /// <summary>
        /// Base tint for every crosshair segment; ApplySegment replaces its alpha per segment,
        /// while hit bars keep their own colour.
        /// </summary>
        private static readonly Color ReticleColor = new(0.9f, 0.97f, 1f, 1f);
        private static readonly Color HitMarkerColor = new(1f, 0.84f, 0.34f, 1f);
        /// <summary>
        /// Durations are seconds of unscaled time, so pulses still play while game time is paused
        /// or slowed.
        /// </summary>
        private const float HitPulseDuration = 0.16f;
        private const float FirePulseDuration = 0.18f;
        private const float TargetAcquireDuration = 0.12f;
        /// <summary>
        /// Fade speeds are alpha units per second; at 12, a weapon alpha rises from 0 to 0.78 in
        /// 0.065 s.
        /// </summary>
        private const float CrosshairFadeSpeed = 12f;
        private const float InteractionFadeSpeed = 10f;
        private const float HitBarLength = 18f;
        private const float HitBarThickness = 3f;
        /// <summary>
        /// Radius additions: a full fire pulse adds 6 and an open stream adds 3, so a full pulse on
        /// a stream widens the gap by 9.
        /// </summary>
        private const float FirePulseGapBoost = 6f;
        private const float StreamOpenGapBoost = 3f;
        /// <summary>
        /// Resting alphas that Update fades toward; disabled targets are drawn dimmer than active
        /// ones.
        /// </summary>
        private const float WeaponAlpha = 0.78f;
        private const float ActiveTargetAlpha = 0.9f;
        private const float DisabledTargetAlpha = 0.4f;

        /// <summary>
        /// The single shared overlay, set by Ensure and cleared by DestroyInstance; every static
        /// entry point goes through it.
        /// </summary>
        private static CombatReticleHud _instance;
        /// <summary>
        /// Generated lazily and kept in statics, so they are built once and survive the overlay
        /// being destroyed.
        /// </summary>
        private static Sprite _pixelSprite;
        private static AudioClip _hitTickClip;
        private static AudioClip _interactTickClip;

        private RectTransform _root;
        private RectTransform _segmentRoot;
        /// <summary>
        /// Three parallel arrays of equal length, indexed by segment slot: geometry is written into
        /// _segments and copied onto the matching rect and image.
        /// </summary>
        private RectTransform[] _segmentRects;
        private Image[] _segmentImages;
        private ReticleSegment[] _segments;
        private CanvasGroup _hitGroup;
        private RectTransform[] _hitBars;
        /// <summary>
        /// Last crosshair radius computed while a weapon was requested; target geometry reuses it
        /// while the weapon is idle, and it starts at 10 to match the default fixed radius.
        /// </summary>
        private float _lastWeaponRadius = 10f;
        /// <summary>
        /// A start time of -999 makes the elapsed time huge, so hit and acquire animations read as
        /// already finished until first triggered.
        /// </summary>
        private float _hitPulseStart = -999f;
        private float _targetAcquireStart = -999f;
        private float _lastInteractTickTime = -999f;

        /// <summary>
        /// Shapes outlive their requests: they are cleared in UpdateVisuals only after the matching
        /// alpha has faded out, so the fade still has geometry to draw.
        /// </summary>
        private ReticleShape _weaponShape = ReticleShape.None;
        private ReticleShape _targetShape = ReticleShape.None;
        private Weapons.WeaponConfig _weaponConfig;
        /// <summary>
        /// Request flags record what callers want; the alpha fields hold the actual faded
        /// visibility that trails them.
        /// </summary>
        private bool _weaponRequested;
        private bool _targetRequested;
        private float _weaponAlpha;
        private float _targetAlpha;
        /// <summary>
        /// Key of the last active target; 0 means none, which is why ComputeTargetKey never returns
        /// 0.
        /// </summary>
        private int _lastActiveTargetKey;

        /// <summary>
        /// Snapshot of the vanilla cursor icon so RestoreVanillaCursor can put back exactly what
        /// suppression changed.
        /// </summary>
        private PlayerControllerB _capturedCursorPlayer;
        private Image _capturedCursorIcon;
        private bool _capturedCursorEnabled;
        private Sprite _capturedCursorSprite;
        private Color _capturedCursorColor;
        /// <summary>
        /// Mode currently applied to the vanilla cursor; it reads Show whenever nothing is
        /// suppressed.
        /// </summary>
        private BetterArmory.VanillaCursorIconMode _appliedCursorMode = BetterArmory.VanillaCursorIconMode.Show;
        private bool _cursorSuppressed;

        public static void UpdateWeaponState(PlayerControllerB player)
        {
            // When the UI is hidden or the player may not be shown, only the weapon request is
            // dropped, so the crosshair fades out in Update instead of vanishing.
            if (!BetterArmory.Ui.ArmoryUiStyle.GameplayUiVisible || !CanPresentForPlayer(player))
            {
                if (_instance != null)
                {
                    _instance.SetWeaponState(ReticleShape.None, null);
                }

                return;
            }

            ReticleShape shape = ReticleShape.None;
            Weapons.WeaponConfig config = null;

            // Both the combat feedback toggle and the weapon crosshair toggle must be on;
            // otherwise the shape stays None and an existing crosshair fades.
            if (BetterArmory.Plugin.CombatFeedbackEnabled != null
                && BetterArmory.Plugin.CombatFeedbackEnabled.Value
                && BetterArmory.Plugin.CombatFeedbackWeaponCrosshairEnabled != null
                && BetterArmory.Plugin.CombatFeedbackWeaponCrosshairEnabled.Value)
            {
                // An active local grenade throw overrides whatever the held item would resolve to.
                if (Weapons.Patches.GrenadeThrowPatches.LocalThrowReticleActive)
                {
                    shape = ReticleShape.Projectile;
                }
                else
                {
                    shape = CombatItemClassifier.ResolveReticleShape(player.currentlyHeldObjectServer, out config);
                }
            }

            // Skips creating the overlay just to request nothing.
            if (shape == ReticleShape.None && _instance == null)
            {
                return;
            }

            CombatReticleHud instance = Ensure();
            if (instance != null)
            {
                instance.SetWeaponState(shape, config);
            }
        }

        internal static void CaptureInteractionState(PlayerControllerB player)
        {
            // Unlike the weapon path, this clears everything at once, including the weapon
            // crosshair and cursor capture.
            if (!BetterArmory.Ui.ArmoryUiStyle.GameplayUiVisible || !CanPresentForPlayer(player))
            {
                SetPresentationVisible(false);
                return;
            }

            Image cursorIcon = player.cursorIcon;
            bool hasVisibleCursor = cursorIcon != null && cursorIcon.enabled;
            Sprite cursorSprite = cursorIcon != null ? cursorIcon.sprite : null;
            Color cursorColor = cursorIcon != null ? cursorIcon.color : Color.white;

            // Refreshes the snapshot before any early return, so a later restore uses the cursor's
            // latest enabled state, sprite and colour.
            if (_instance != null)
            {
                _instance.CaptureVanillaCursorState(player, cursorIcon, hasVisibleCursor, cursorSprite, cursorColor);
            }

            // The target reticle needs both world feedback toggles, a held item that presents a
            // weapon reticle, and a visible vanilla cursor; failing any of these drops the target
            // and restores the cursor.
            if (BetterArmory.Plugin.WorldFeedbackEnabled == null
                || !BetterArmory.Plugin.WorldFeedbackEnabled.Value
                || BetterArmory.Plugin.WorldFeedbackInteractionReticleEnabled == null
                || !BetterArmory.Plugin.WorldFeedbackInteractionReticleEnabled.Value
                || !CombatItemClassifier.PresentsWeaponReticle(player.currentlyHeldObjectServer)
                || !hasVisibleCursor
                || cursorIcon == null)
            {
                if (_instance != null)
                {
                    _instance.ClearTargetAndRestoreCursor();
                }

                return;
            }

            ReticleShape shape;
            // Pickups are recognised by the cursor showing the player's grab icon; otherwise a
            // hovered trigger that is not interactable yields the dimmed disabled shape.
            if (cursorSprite == player.grabItemIcon)
            {
                shape = ReticleShape.Pickup;
            }
            else if (player.hoveringOverTrigger != null && !player.hoveringOverTrigger.interactable)
            {
                shape = ReticleShape.DisabledInteractable;
            }
            else
            {
                shape = ReticleShape.Interactable;
            }

            CombatReticleHud instance = Ensure();
            if (instance == null)
            {
                if (_instance != null)
                {
                    _instance.ClearTargetAndRestoreCursor();
                }

                return;
            }

            // If Ensure just created the overlay, the refresh above was skipped because _instance
            // was null, so the snapshot is taken here before any suppression.
            if (instance._capturedCursorIcon != cursorIcon || instance._capturedCursorPlayer != player)
            {
                instance.CaptureVanillaCursorState(player, cursorIcon, hasVisibleCursor, cursorSprite, cursorColor);
            }

            // The key changes whenever the hovered thing changes, which drives the acquire
            // animation and tick in SetTargetState.
            int targetKey = ComputeTargetKey(player, cursorSprite, shape);
            // On a new or changed target the geometry is drawn immediately rather than waiting for
            // the next Update.
            if (instance.SetTargetState(shape, targetKey))
            {
                instance.PrimeTargetGeometry();
            }

            // Must run after SetTargetState, since it reads _targetRequested to decide between
            // suppressing and restoring the cursor.
            instance.ApplyVanillaCursorMode();
        }

        public static void PulseHit()
        {
            if (!BetterArmory.Ui.ArmoryUiStyle.GameplayUiVisible
                || BetterArmory.Plugin.CombatFeedbackEnabled == null
                || !BetterArmory.Plugin.CombatFeedbackEnabled.Value
                || BetterArmory.Plugin.CombatFeedbackHitMarkerEnabled == null
                || !BetterArmory.Plugin.CombatFeedbackHitMarkerEnabled.Value)
            {
                return;
            }

            CombatReticleHud instance = Ensure();
            if (instance == null)
            {
                return;
            }

            // Overwriting the start time restarts the pulse, so rapid hits keep the marker at full
            // strength.
            instance._hitPulseStart = Time.unscaledTime;
            instance.gameObject.SetActive(true);
            // Draws in the same frame as the hit instead of waiting for the next Update.
            instance.UpdateVisuals();

            if (BetterArmory.Plugin.CombatFeedbackHitSoundEnabled != null
                && BetterArmory.Plugin.CombatFeedbackHitSoundEnabled.Value
                && HUDManager.Instance != null
                && HUDManager.Instance.UIAudio != null)
            {
                // The generated tick is played one-shot on the HUD's UI audio source at 0.35
                // volume.
                HUDManager.Instance.UIAudio.PlayOneShot(GetHitTickClip(), 0.35f);
            }
        }

        public static void DestroyInstance()
        {
            if (_instance == null)
            {
                return;
            }

            // Restores the vanilla cursor before destruction so it is not left hidden or
            // transparent.
            _instance.ClearPresentationAndRestoreCursor();
            Destroy(_instance.gameObject);
            _instance = null;
        }

        /// <summary>
        /// Only hiding does anything; showing again happens through the next UpdateWeaponState or
        /// CaptureInteractionState call.
        /// </summary>
        internal static void SetPresentationVisible(bool visible)
        {
            if (_instance == null || visible)
            {
                return;
            }

            _instance.ClearPresentationAndRestoreCursor();
        }

        private static bool CanPresentForPlayer(PlayerControllerB player)
        {
            if (player == null || !player.IsOwner || !player.isPlayerControlled)
            {
                return false;
            }

            // The player must own the controller and also be the network manager's local player,
            // so a spectated or remote controller never drives the overlay.
            if (player != GameNetworkManager.Instance?.localPlayerController)
            {
                return false;
            }

            if (player.isPlayerDead)
            {
                return false;
            }

            if (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
            {
                return false;
            }

            // Chat, terminal and special menus all suppress the reticle.
            return !player.isTypingChat && !player.inTerminalMenu && !player.inSpecialMenu;
        }

        private static int ComputeTargetKey(PlayerControllerB player, Sprite sprite, ReticleShape shape)
        {
            // Combines values with multiply and XOR in default unchecked int arithmetic, so
            // overflow wraps rather than throwing; a shape whose value is 0 starts at 486187739.
            int key = ((int)shape + 1) * 486187739;
            if (sprite != null)
            {
                key = (key * 397) ^ sprite.GetInstanceID();
            }

            // Every pickup shares the grab icon sprite, so the cursor tip text is what tells two
            // pickups apart.
            if (shape == ReticleShape.Pickup)
            {
                if (player.cursorTip != null && !string.IsNullOrEmpty(player.cursorTip.text))
                {
                    key = (key * 397) ^ player.cursorTip.text.GetHashCode();
                }
            }
            else if (player.hoveringOverTrigger != null)
            {
                // For other targets the hovered trigger's instance id identifies the object, with
                // tip text as the fallback when no trigger is hovered.
                key = (key * 397) ^ player.hoveringOverTrigger.GetInstanceID();
            }
            else if (player.cursorTip != null && !string.IsNullOrEmpty(player.cursorTip.text))
            {
                key = (key * 397) ^ player.cursorTip.text.GetHashCode();
            }

            // 0 is reserved for no active target, so a hash that lands on 0 is mapped to 1.
            return key == 0 ? 1 : key;
        }

        private static CombatReticleHud Ensure()
        {
            if (_instance != null)
            {
                return _instance;
            }

            // Returns null while the HUD or its screen texture is missing, and every caller then
            // skips drawing for that call.
            if (HUDManager.Instance == null || HUDManager.Instance.playerScreenTexture == null)
            {
                return null;
            }

            Canvas canvas = HUDManager.Instance.playerScreenTexture.canvas;
            if (canvas == null)
            {
                return null;
            }

            GameObject go = new GameObject("ZENRIRIX_CombatReticleHud");
            // Passing false keeps the new object's local transform, so the layout set in Build is
            // relative to the canvas.
            go.transform.SetParent(canvas.transform, false);

            CombatReticleHud hud = go.AddComponent<CombatReticleHud>();
            hud.Build();
            // Assigned only after Build, so the instance is never handed out with null pools.
            _instance = hud;
            return hud;
        }

        private void Build()
        {
            _root = gameObject.AddComponent<RectTransform>();
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            // An 800 by 800 rect centred on the canvas; all children are laid out relative to the
            // screen centre.
            _root.sizeDelta = new Vector2(800f, 800f);
            _root.anchoredPosition = Vector2.zero;

            GameObject segmentGo = new GameObject("ReticleSegments");
            segmentGo.transform.SetParent(transform, false);
            _segmentRoot = segmentGo.AddComponent<RectTransform>();
            ConfigureCenteredRoot(_segmentRoot);

            // Both ReticleGeometry builders write into this one 16-slot pool: weapon segments
            // first, target segments after them.
            int capacity = 16;
            _segments = new ReticleSegment[capacity];
            _segmentRects = new RectTransform[capacity];
            _segmentImages = new Image[capacity];
            for (int i = 0; i < capacity; i++)
            {
                AddPooledSegment(i);
            }

            // Four bars at (±9, ±9), each rotated ±45 degrees, form an X around the centre;
            // UpdateVisuals fades and scales the whole group together.
            _hitGroup = CreateGroup("HitMarker");
            _hitBars = new RectTransform[4];
            AddHitBar(0, new Vector2(-9f, 9f), 45f);
            AddHitBar(1, new Vector2(9f, 9f), -45f);
            AddHitBar(2, new Vector2(-9f, -9f), -45f);
            AddHitBar(3, new Vector2(9f, -9f), 45f);

            _hitGroup.alpha = 0f;
            // Stays inactive until a request or hit pulse calls SetActive(true).
            gameObject.SetActive(false);
        }

        private static void ConfigureCenteredRoot(RectTransform rect)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(800f, 800f);
            rect.anchoredPosition = Vector2.zero;
        }

        private CanvasGroup CreateGroup(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);

            RectTransform rt = go.AddComponent<RectTransform>();
            ConfigureCenteredRoot(rt);

            CanvasGroup group = go.AddComponent<CanvasGroup>();
            // The group neither blocks raycasts nor takes interaction, so it does not intercept UI
            // pointer input.
            group.blocksRaycasts = false;
            group.interactable = false;
            return group;
        }

        private void AddPooledSegment(int index)
        {
            GameObject go = new GameObject("ReticleSegment_" + index.ToString("00"));
            go.transform.SetParent(_segmentRoot, false);

            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);

            Image image = go.AddComponent<Image>();
            image.sprite = GetPixelSprite();
            // Segments are not raycast targets, and each starts inactive until ApplySegment
            // positions and shows it.
            image.raycastTarget = false;
            image.color = ReticleColor;

            _segmentRects[index] = rt;
            _segmentImages[index] = image;
            go.SetActive(false);
        }

        private void AddHitBar(int index, Vector2 position, float rotation)
        {
            GameObject go = new GameObject("HitBar");
            go.transform.SetParent(_hitGroup.transform, false);

            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(HitBarLength, HitBarThickness);
            rt.anchoredPosition = position;
            rt.localRotation = Quaternion.Euler(0f, 0f, rotation);

            Image image = go.AddComponent<Image>();
            image.sprite = GetPixelSprite();
            image.raycastTarget = false;
            image.color = HitMarkerColor;

            _hitBars[index] = rt;
        }

        private void SetWeaponState(ReticleShape shape, Weapons.WeaponConfig config)
        {
            // A None shape only clears the request, keeping the old shape and config so the
            // crosshair can fade out with its last geometry.
            _weaponRequested = shape != ReticleShape.None;
            if (_weaponRequested)
            {
                _weaponShape = shape;
                _weaponConfig = config;
                gameObject.SetActive(true);
            }
        }

        private bool SetTargetState(ReticleShape shape, int targetKey)
        {
            // Values from before this call, used to report whether anything visibly changed.
            bool hadTargetRequest = _targetRequested;
            ReticleShape previousShape = _targetShape;
            int previousActiveKey = _lastActiveTargetKey;

            _targetRequested = shape == ReticleShape.Pickup
                || shape == ReticleShape.Interactable
                || shape == ReticleShape.DisabledInteractable;
            if (!_targetRequested)
            {
                ClearTargetAndRestoreCursor();
                return false;
            }

            _targetShape = shape;
            bool acquiresActiveTarget = shape != ReticleShape.DisabledInteractable;
            // Only active targets with a new key restart the acquire animation; moving onto a
            // disabled target does not.
            if (acquiresActiveTarget && targetKey != _lastActiveTargetKey)
            {
                _targetAcquireStart = Time.unscaledTime;
                // Throttles the tick: a second acquisition within 0.12 s of the last tick stays
                // silent.
                if (Time.unscaledTime - _lastInteractTickTime > TargetAcquireDuration)
                {
                    _lastInteractTickTime = Time.unscaledTime;
                    PlayInteractTick();
                }
            }

            // A disabled target stores 0, so returning to the same active target counts as a fresh
            // acquisition.
            _lastActiveTargetKey = acquiresActiveTarget ? targetKey : 0;
            gameObject.SetActive(true);
            // True when the target was not requested before, its shape changed, or a different
            // active target was acquired.
            return !hadTargetRequest
                || previousShape != shape
                || (acquiresActiveTarget && previousActiveKey != targetKey);
        }

        private void PrimeTargetGeometry()
        {
            // Snaps alpha to full instead of fading in, and draws at scale 1, the starting scale
            // of the acquire animation.
            _targetAlpha = _targetShape == ReticleShape.DisabledInteractable
                ? DisabledTargetAlpha
                : ActiveTargetAlpha;

            // Puts the overlay above sibling HUD elements before drawing.
            transform.SetAsLastSibling();
            DrawCombinedGeometry(_lastWeaponRadius, 1f);
        }

        private void ClearTargetAndRestoreCursor()
        {
            // The target shape is kept so the reticle fades out in UpdateVisuals, while the cursor
            // is restored at once.
            _targetRequested = false;
            _lastActiveTargetKey = 0;
            RestoreVanillaCursor();
        }

        private void CaptureVanillaCursorState(PlayerControllerB player, Image cursorIcon, bool enabled, Sprite sprite, Color color)
        {
            if (_capturedCursorIcon != cursorIcon || _capturedCursorPlayer != player)
            {
                // A different icon or player means a new capture, so any suppression on the old
                // icon is undone first.
                RestoreVanillaCursor();
                _capturedCursorPlayer = player;
                _capturedCursorIcon = cursorIcon;
                _capturedCursorColor = color;
            }
            else if (!_cursorSuppressed
                || _appliedCursorMode != BetterArmory.VanillaCursorIconMode.Fade
                || color.a > 0.001f)
            {
                // In Fade mode keep RGB from vanilla while alpha is zeroed, so
                // Restore can always put back the authoritative original color.
                _capturedCursorColor = color;
            }

            // Enabled state and sprite are refreshed on every capture call.
            _capturedCursorEnabled = enabled;
            _capturedCursorSprite = sprite;
        }

        private void ApplyVanillaCursorMode()
        {
            if (!_targetRequested || _capturedCursorIcon == null)
            {
                RestoreVanillaCursor();
                return;
            }

            // Falls back to Hide when the mode setting is missing.
            BetterArmory.VanillaCursorIconMode mode = BetterArmory.Plugin.CrosshairVanillaCursorIcon != null
                ? BetterArmory.Plugin.CrosshairVanillaCursorIcon.Value
                : BetterArmory.VanillaCursorIconMode.Hide;
            if (mode == BetterArmory.VanillaCursorIconMode.Show)
            {
                RestoreVanillaCursor();
                return;
            }

            // Switching between Hide and Fade while suppressed restores first, otherwise a
            // Hide-to-Fade switch would leave the icon disabled and a Fade-to-Hide switch would
            // leave it transparent.
            if (_cursorSuppressed && _appliedCursorMode != mode)
            {
                RestoreVanillaCursor();
            }

            if (mode == BetterArmory.VanillaCursorIconMode.Hide)
            {
                _capturedCursorIcon.enabled = false;
            }
            else
            {
                // Fade keeps the captured RGB and zeroes only alpha, so the icon stays enabled but
                // invisible.
                Color faded = _capturedCursorColor;
                faded.a = 0f;
                _capturedCursorIcon.color = faded;
            }

            _appliedCursorMode = mode;
            _cursorSuppressed = true;
        }

        private void RestoreVanillaCursor()
        {
            // Does nothing unless suppression is in effect, so it can be called freely from clear
            // paths.
            if (!_cursorSuppressed)
            {
                return;
            }

            if (_capturedCursorIcon != null)
            {
                // Undoes only the property the applied mode changed: enabled for Hide, colour for
                // Fade.
                if (_appliedCursorMode == BetterArmory.VanillaCursorIconMode.Hide)
                {
                    _capturedCursorIcon.enabled = _capturedCursorEnabled;
                }
                else if (_appliedCursorMode == BetterArmory.VanillaCursorIconMode.Fade)
                {
                    _capturedCursorIcon.color = _capturedCursorColor;
                }
            }

            _cursorSuppressed = false;
            _appliedCursorMode = BetterArmory.VanillaCursorIconMode.Show;
        }

        private void ReleaseCursorCapture()
        {
            // Restores before forgetting the references, because afterwards nothing could reach
            // the icon to undo suppression.
            RestoreVanillaCursor();
            _capturedCursorPlayer = null;
            _capturedCursorIcon = null;
            _capturedCursorEnabled = false;
            _capturedCursorSprite = null;
            _capturedCursorColor = Color.white;
        }

        private void ClearPresentationAndRestoreCursor()
        {
            // Hard reset with no fade: alphas drop to zero and shapes are cleared immediately,
            // unlike the request-only clears.
            _weaponRequested = false;
            _targetRequested = false;
            _weaponShape = ReticleShape.None;
            _targetShape = ReticleShape.None;
            _weaponConfig = null;
            _weaponAlpha = 0f;
            _targetAlpha = 0f;
            _lastActiveTargetKey = 0;

            ReleaseCursorCapture();

            if (_hitGroup != null)
            {
                _hitGroup.alpha = 0f;
            }

            HideAllSegments();
            gameObject.SetActive(false);
        }

        private void Update()
        {
            // Unity calls Update only while the object is active, so after UpdateVisuals
            // deactivates it, a request or hit pulse must reactivate it.
            UpdateVisuals();
        }

        private void UpdateVisuals()
        {
            if (!BetterArmory.Ui.ArmoryUiStyle.GameplayUiVisible)
            {
                SetPresentationVisible(false);
                return;
            }

            PlayerControllerB currentPlayer = GameNetworkManager.Instance?.localPlayerController;
            // If the local player changed, the capture belongs to a stale controller: the target
            // is dropped and its cursor restored.
            if (_capturedCursorPlayer != null && _capturedCursorPlayer != currentPlayer)
            {
                _targetRequested = false;
                _lastActiveTargetKey = 0;
                ReleaseCursorCapture();
            }

            // Re-asserted every frame so other HUD children added later do not draw over the
            // reticle.
            transform.SetAsLastSibling();

            float now = Time.unscaledTime;
            float firePulseStrength = 0f;
            bool showFirePulse = BetterArmory.Plugin.CombatFeedbackWeaponFirePulseEnabled != null
                && BetterArmory.Plugin.CombatFeedbackWeaponFirePulseEnabled.Value;
            if (_weaponRequested && showFirePulse)
            {
                // The fire pulse decays linearly from the latest shot; 0.09 s after a shot its
                // strength is 1 - 0.09 / 0.18 = 0.5.
                float firedAge = now - CrosshairSignals.LatestCommittedLocalShotTime;
                if (firedAge >= 0f && firedAge < FirePulseDuration)
                {
                    firePulseStrength = 1f - (firedAge / FirePulseDuration);
                }
            }

            // Hit strength eases out as 1 - age²; 0.08 s after a hit, age is 0.5 and strength is
            // 0.75.
            float hitAge = Mathf.Clamp01((now - _hitPulseStart) / HitPulseDuration);
            float hitStrength = hitAge < 1f ? 1f - hitAge * hitAge : 0f;
            bool streamOpen = _weaponRequested
                && _weaponShape == ReticleShape.Stream
                && showFirePulse
                && CrosshairSignals.ContinuousStreamActive;

            // Half-strength fire pulse gives 0.78 + 0.5 × 0.22 = 0.89 target alpha, or 0.99 with
            // an open stream; a full pulse plus stream clamps from 1.10 to 1.
            float weaponTarget = _weaponRequested
                ? Mathf.Clamp01(WeaponAlpha + firePulseStrength * 0.22f + (streamOpen ? 0.10f : 0f))
                : 0f;
            // Moves alpha at a fixed rate toward the target rather than jumping, which also
            // smooths pulse peaks.
            _weaponAlpha = Mathf.MoveTowards(_weaponAlpha, weaponTarget, Time.unscaledDeltaTime * CrosshairFadeSpeed);

            float targetTarget = 0f;
            if (_targetRequested)
            {
                targetTarget = _targetShape == ReticleShape.DisabledInteractable
                    ? DisabledTargetAlpha
                    : ActiveTargetAlpha;
            }

            _targetAlpha = Mathf.MoveTowards(_targetAlpha, targetTarget, Time.unscaledDeltaTime * InteractionFadeSpeed);

            if (_hitGroup != null)
            {
                _hitGroup.alpha = hitStrength;
                // The X grows as it fades: scale 0.9 at the hit, 1.12 at half age, and it rests at
                // 1.34 once invisible.
                _hitGroup.transform.localScale = Vector3.one * Mathf.Lerp(0.9f, 1.34f, hitAge < 1f ? hitAge : 1f);
            }

            if (_weaponRequested)
            {
                // Radius is recomputed only while a weapon is requested; during a fade-out the
                // last radius stays in use.
                _lastWeaponRadius = ResolveCrosshairInnerRadius(firePulseStrength, hitStrength, streamOpen);
            }

            float targetScale = 1f;
            if (_targetRequested && _targetShape != ReticleShape.DisabledInteractable)
            {
                // Active targets grow from scale 1 to 1.25 over 0.12 s after acquisition and then
                // stay at 1.25; at 0.06 s the scale is 1.125.
                float acquire = Mathf.Clamp01((now - _targetAcquireStart) / TargetAcquireDuration);
                targetScale = Mathf.Lerp(1f, 1.25f, acquire);
            }

            DrawCombinedGeometry(_lastWeaponRadius, targetScale);

            // Shapes are forgotten only once fully faded, so the final frames of a fade still
            // draw.
            if (!_weaponRequested && _weaponAlpha <= 0.001f)
            {
                _weaponShape = ReticleShape.None;
                _weaponConfig = null;
            }

            if (!_targetRequested && _targetAlpha <= 0.001f)
            {
                _targetShape = ReticleShape.None;
            }

            // Deactivates only when weapon, target and hit marker are all effectively invisible.
            if (_weaponAlpha <= 0.001f
                && _targetAlpha <= 0.001f
                && hitStrength <= 0.01f)
            {
                gameObject.SetActive(false);
            }
        }

        private void DrawCombinedGeometry(float weaponRadius, float targetScale)
        {
            // Target segments are built only when a target shape exists and has some alpha left.
            bool target = _targetShape != ReticleShape.None && _targetAlpha > 0.001f;
            int count = 0;

            if (_weaponShape != ReticleShape.None
                && _weaponAlpha > 0.001f)
            {
                count = ReticleGeometry.BuildWeapon(
                    _weaponShape, weaponRadius, _segments, 0, target);
            }

            int targetCount = 0;
            if (target)
            {
                // Target geometry is placed relative to the weapon radius; when no weapon segments
                // were built, 1000 is passed as that radius instead.
                targetCount = ReticleGeometry.BuildTarget(
                    _targetShape, targetScale, count > 0 ? weaponRadius : 1000f, _segments, count);
            }

            int total = count + targetCount;

            for (int i = 0; i < total; i++)
            {
                // Slots below count belong to the weapon and take its alpha; the rest take the
                // target's alpha.
                float alpha = i < count ? _weaponAlpha : _targetAlpha;
                ApplySegment(i, _segments[i], alpha);
            }

            // Slots left over from a larger previous frame are hidden so stale segments do not
            // linger.
            for (int i = total; i < _segmentRects.Length; i++)
            {
                if (_segmentRects[i].gameObject.activeSelf)
                {
                    _segmentRects[i].gameObject.SetActive(false);
                }
            }
        }

        private void ApplySegment(int index, ReticleSegment segment, float alpha)
        {
            RectTransform rt = _segmentRects[index];
            rt.anchoredPosition = new Vector2(segment.X, segment.Y);
            rt.sizeDelta = new Vector2(segment.Width, segment.Height);
            rt.localRotation = Quaternion.Euler(0f, 0f, segment.RotationDegrees);

            Color color = ReticleColor;
            // The segment's own opacity scales the layer alpha, then the result is clamped to
            // 0..1.
            color.a = Mathf.Clamp01(alpha * segment.Opacity);
            _segmentImages[index].color = color;

            // Toggles active state only on change, avoiding repeated SetActive calls every frame.
            if (!rt.gameObject.activeSelf)
            {
                rt.gameObject.SetActive(true);
            }
        }

        private void HideAllSegments()
        {
            // Guards against the pool not yet existing when a clear runs before Build.
            if (_segmentRects == null)
            {
                return;
            }

            for (int i = 0; i < _segmentRects.Length; i++)
            {
                if (_segmentRects[i] != null && _segmentRects[i].gameObject.activeSelf)
                {
                    _segmentRects[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Uses the view-based radius when available, otherwise a fixed per-shape radius,
        /// then widens it briefly for fire/hit pulses and an open stream.
        /// </summary>
        private float ResolveCrosshairInnerRadius(float fireStrength, float hitStrength, bool streamOpen)
        {
            // A negative result means no view-based radius is available, so the per-shape fixed
            // radius is used.
            float radius = ResolveConeViewRadius();
            if (radius < 0f)
            {
                radius = ResolveFixedFamilyRadius(_weaponShape);
            }

            // A hit counts at three quarters of a fire pulse; with a Rifle at 12, a full fire
            // pulse gives 12 + 6 = 18, and an open stream adds 3 more for 21.
            float pulseStrength = Mathf.Max(fireStrength, hitStrength * 0.75f);
            radius += FirePulseGapBoost * pulseStrength;
            if (streamOpen)
            {
                radius += StreamOpenGapBoost;
            }

            return radius;
        }

        private static float ResolveFixedFamilyRadius(ReticleShape shape)
        {
            // Fixed radii per shape; shapes not listed, including Projectile, use 10.
            switch (shape)
            {
                case ReticleShape.Marksman: return 9f;
                case ReticleShape.Rifle: return 12f;
                case ReticleShape.Shotgun: return 16f;
                case ReticleShape.Stream: return 14f;
                default: return 10f;
            }
        }

        private float ResolveConeViewRadius()
        {
            // Returns -1 without a weapon request, which the caller treats as no view radius.
            if (!_weaponRequested)
            {
                return -1f;
            }

            return ReticleSizing.ResolveViewRadius(GameNetworkManager.Instance?.localPlayerController, _weaponConfig, _weaponShape);
        }

        private static Sprite GetPixelSprite()
        {
            if (_pixelSprite != null)
            {
                return _pixelSprite;
            }

            // A 1x1 white texture shared by every segment and hit bar; colour comes entirely from
            // each Image's tint, and HideAndDontSave keeps it out of the hierarchy and unsaved.
            Texture2D pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply();
            pixel.hideFlags = HideFlags.HideAndDontSave;

            _pixelSprite = Sprite.Create(pixel, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            _pixelSprite.hideFlags = HideFlags.HideAndDontSave;
            return _pixelSprite;
        }

        private static AudioClip GetHitTickClip()
        {
            if (_hitTickClip != null)
            {
                return _hitTickClip;
            }

            const int sampleRate = 44100;
            // 44100 × 0.035 = 1543.5, rounded up to 1544 mono samples.
            int sampleCount = Mathf.CeilToInt(sampleRate * 0.035f);
            float[] data = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                float t = i / (float)sampleRate;
                // A 1850 Hz sine under an exponential decay; by the clip's end the envelope is
                // about e^-3.3, near 0.036.
                float envelope = Mathf.Exp(-t * 95f);
                float tone = Mathf.Sin(Mathf.PI * 2f * 1850f * t);
                data[i] = tone * envelope * 0.55f;
            }

            _hitTickClip = AudioClip.Create("ZENRIRIX_CombatHitTick", sampleCount, 1, sampleRate, false);
            _hitTickClip.SetData(data, 0);
            _hitTickClip.hideFlags = HideFlags.HideAndDontSave;
            return _hitTickClip;
        }

        /// <summary>
        /// Plays a quiet tap when a new active target is acquired.
        /// </summary>
        private static void PlayInteractTick()
        {
            // Silently skips the tick when the HUD or its UI audio source is missing.
            if (HUDManager.Instance == null || HUDManager.Instance.UIAudio == null)
            {
                return;
            }

            // Played at 0.045 volume, much quieter than the 0.35 hit tick.
            HUDManager.Instance.UIAudio.PlayOneShot(GetInteractTickClip(), 0.045f);
        }

        private static AudioClip GetInteractTickClip()
        {
            if (_interactTickClip != null)
            {
                return _interactTickClip;
            }

            const int sampleRate = 44100;
            // 44100 × 0.028 = 1234.8, rounded up to 1235 samples of a decaying 1250 Hz sine at
            // amplitude 0.28.
            int sampleCount = Mathf.CeilToInt(sampleRate * 0.028f);
            float[] data = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                float t = i / (float)sampleRate;
                float envelope = Mathf.Exp(-t * 125f);
                float tone = Mathf.Sin(Mathf.PI * 2f * 1250f * t);
                data[i] = tone * envelope * 0.28f;
            }

            _interactTickClip = AudioClip.Create("ZENRIRIX_InteractTargetTick", sampleCount, 1, sampleRate, false);
            _interactTickClip.SetData(data, 0);
            _interactTickClip.hideFlags = HideFlags.HideAndDontSave;
            return _interactTickClip;
        }
    }
}
