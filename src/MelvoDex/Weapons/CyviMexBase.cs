/*
 * Runs a networked held firearm: the owner turns trigger input into shots gated by a fire cadence,
 * spends a round, applies the shot locally and publishes it through CyviMexNet, while peers apply
 * each published shot in OnRemoteShot and the owner drops its own echo by shot id. Reloads run on
 * the owner as a coroutine that draws rounds from AmmoReserve in timed beats, announces the start
 * and end, and publishes magazine, safety and reload snapshots that peers mirror and that the
 * owner rebases against its own commits. Sound goes through a held emitter that follows the
 * first-person bore, a small pool of fire-cue voices with delayed and fading cues, and a shot
 * source that is created once. Chainsaw, melee swing and extinguisher weapons pass most input and
 * lifecycle events to their driver components. Rocket launchers spawn an authoritative projectile
 * on the server after validation and a predicted one on the owning client.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BetterArmory;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// A hitscan (or projectile, via <see cref="RocketFireRole"/>) firearm built on <see cref="GrabbableObject"/>.
    /// The owner pulls the trigger and applies its own shot; peers apply the published shot record.
    /// </summary>
    internal class CyviMexBase : GrabbableObject, IY4NGZFpWeapon
    {
        // Inspector-set per-weapon values (empty AudioClip[] default means "fall back to single FireClip").
        public int Magazine;
        /// <summary>
        /// Also the last fallback of PickFireClip when every FireClips entry is null and no
        /// external record picks a clip.
        /// </summary>
        public AudioClip FireClip;
        public AudioClip DryFireClip;
        public AudioClip ReloadStartClip;
        public AudioClip ReloadFinishClip;
        public AudioClip SafetyOnClip;
        public AudioClip SafetyOffClip;
        /// <summary>
        /// Walked in order by _fireClipCursor, or from a random start when the config sets
        /// RandomizeFireClips; null entries are skipped, not played.
        /// </summary>
        public AudioClip[] FireClips;
        /// <summary>Mechanical sounds layered on a shot, each with its own delay.</summary>
        public AudioClip[] FireMechanicalClips;
        /// <summary>
        /// Parallel to FireMechanicalClips by index: a missing entry means no delay and a negative
        /// one is clamped to zero. The same array also goes into the fire cadence window in
        /// ChargeFireGate.
        /// </summary>
        public float[] FireMechanicalClipDelaySeconds;
        /// <summary>The follow-through cue played after a shot.</summary>
        public AudioClip FireFollowThroughClip;
        /// <summary>
        /// Clamped to zero at use; zero plays the cue at once through the voice pool rather than
        /// from a pending coroutine.
        /// </summary>
        public float FireFollowThroughDelaySeconds;
        public AudioClip ReloadTacClip;
        public AudioClip ReloadEmptyClip;
        public AudioClip ReloadStageStartClip;
        public AudioClip ReloadStageLoopClip;
        public AudioClip ReloadStageEndClip;
        public AudioClip ReloadSpinClip;
        public AudioClip ReloadEjectClip;
        /// <summary>
        /// Key for WeaponCatalog, ExternalWeapons and WeaponLandmarkCatalog. Config and External
        /// cache their lookups, so it should be set before either is first read; the value
        /// "revolver" also enables the staged spin cue.
        /// </summary>
        public string ConfigId = string.Empty;
        /// <summary>
        /// The inspector default is overwritten in Start from the config unless
        /// InitializeExternally ran first, and LoadItemSaveData forces it on.
        /// </summary>
        public bool SafetyOn = true;
        /// <summary>
        /// The three flags decide whether AuthoredClipGain replaces a volume of 1 for shot clips,
        /// mechanical cues and staged reload cues respectively.
        /// </summary>
        public bool ApplyAuthoredGainToFireClips = true;
        public bool ApplyAuthoredGainToFireMechanicalClips = true;
        public bool ApplyAuthoredGainToReloadClips = true;
        /// <summary>
        /// Passed by name to WeaponMuzzleFlash.Play; if that throws, the shot still continues and
        /// the failure is logged once per round for this ConfigId.
        /// </summary>
        public string MuzzleFlashPrefabName = "ZENRIRIX_MuzzleFlash_01";
        /// <summary>
        /// Clamped to at least 0.01 when passed on, so a zero or negative value still yields a
        /// visible scale.
        /// </summary>
        public float MuzzleFlashScale = 1f;
        /// <summary>
        /// Index of the next FireClips entry to try; PickFireClip keeps it in the range zero to the
        /// array length.
        /// </summary>
        private int _fireClipCursor;

        /// <summary>
        /// Filled by Config on demand and reassigned directly from the catalog in Start.
        /// </summary>
        private WeaponConfig _config;
        // The external weapon record, resolved lazily once ConfigId is set.
        private ExternalWeapon _externalWeapon;
        /// <summary>
        /// Kept apart from the record itself so a failed lookup is remembered and not retried every
        /// call.
        /// </summary>
        private bool _externalWeaponResolved;
        /// <summary>
        /// Earliest Time.time at which the next shot or dry click may happen; moved forward only
        /// through HoldFireGate.
        /// </summary>
        private float _nextFireTime;
        /// <summary>
        /// Set only for full-auto weapons from ItemActivate; Update keeps firing while it is true
        /// and clears it when the owner or holder is lost.
        /// </summary>
        private bool _triggerHeld;
        /// <summary>
        /// Starts at 1 because 0 is never issued as a shot id.
        /// </summary>
        private uint _nextShotId = 1u;
        private uint _lastAppliedShotId;          // the owner already applied its own predicted shot; skip it on the echo
        /// <summary>
        /// A non-null value is what ReloadInFlight reports, so this routine only exists on the peer
        /// that started the reload.
        /// </summary>
        private Coroutine _reloadRoutine;
        /// <summary>
        /// Staged reload audio runs apart from the reload routine so it can be stopped alone, for
        /// example when an insert commits nothing.
        /// </summary>
        private Coroutine _reloadAudioRoutine;
        /// <summary>
        /// True once every round of the running reload is committed; TryInterruptReload refuses
        /// from then on.
        /// </summary>
        private bool _reloadCommitsDone;
        /// <summary>
        /// Rounds moved into the magazine by the running reload; OnRemoteState adds it to a server
        /// snapshot so the owner's progress is not lost.
        /// </summary>
        private int _reloadCommittedRounds;
        /// <summary>
        /// Unspent rounds returned to the reserve when this reload began; RebaseDumpReload compares
        /// it with the server's view of the pre-reload magazine.
        /// </summary>
        private int _reloadEjectedRounds;
        /// <summary>
        /// Reload length multiplier taken from LguFirearmBridge at reload start and reset to 1
        /// whenever a reload ends or stops.
        /// </summary>
        private float _reloadDurationScale = 1f;
        // Reloads of weapons that eject unspent rounds are refused until this time after an owner grab.
        private float _grabCorrectionDeadline;
        private const float GrabCorrectionWaitSeconds = 1.5f;
        // Set once the staged reload audio has played its end (rack) cue.
        private bool _reloadCueRackPlayed;
        /// <summary>
        /// Holder recorded on equip, used where playerHeldBy may already be null: discard cleanup,
        /// placement yaw and the reload body flag in StopReload.
        /// </summary>
        private PlayerControllerB _previousPlayerHeldBy;
        // Placed-attitude yaw, re-applied once the weapon is re-parented after a client-side placement.
        private bool _placedYawPending;
        /// <summary>
        /// World yaw of the placer at placement, kept so the floor rotation can be recomputed
        /// against a later parent.
        /// </summary>
        private float _placedPlayerYaw;
        /// <summary>
        /// The weapon's own AudioSource, used for one-shots while not held; fetched again if it is
        /// null at use.
        /// </summary>
        private AudioSource _audio;
        // Emitter that follows the held weapon so its one-shots move with the gun.
        private HeldFoleyEmitter _heldFoley;
        /// <summary>
        /// Counts shots that route cues through the voice pool; a cue whose recorded shot differs
        /// from this counter belongs to an earlier shot and is faded at once.
        /// </summary>
        private int _fireCueShot;
        /// <summary>
        /// Created on first use and grown to at most FireCueVoiceCount entries.
        /// </summary>
        private List<FireCueVoice> _fireCueVoices;
        /// <summary>
        /// Delayed cues not yet played; a refire clears the list and pocketing or discarding
        /// removes the follow-through entries.
        /// </summary>
        private readonly List<PendingFireCue> _pendingFireCues = new List<PendingFireCue>();
        // The source the shot report plays on, created once and reused every shot.
        private AudioSource _shotAudio;
        // Set when the magazine came from a save or from InitializeExternally; both override the catalog default.
        private bool _loadedFromSave;
        private bool _externallyInitialized;
        /// <summary>
        /// Passed by reference to the external record's Equipped callback so the record can keep
        /// its own equip cue time; starts at negative infinity.
        /// </summary>
        private float _externalEquipCueAt = float.NegativeInfinity;

        /// <summary>True while a reload is in progress.</summary>
        public bool IsReloading { get; private set; }

        /// <summary>
        /// Unlike IsReloading, which peers set from announcements and snapshots, this is only true
        /// where the reload coroutine actually runs.
        /// </summary>
        private bool ReloadInFlight => _reloadRoutine != null;

        /// <summary>The enemy holding this weapon, if any. Set by <see cref="GrabItemFromEnemy"/> and
        /// cleared by <see cref="DiscardItemFromEnemy"/>.</summary>
        internal EnemyAI HeldByEnemy { get; private set; }

        /// <summary>
        /// A null catalog result is not cached, so the lookup repeats on each read until the
        /// catalog knows ConfigId.
        /// </summary>
        internal WeaponConfig Config => _config ?? (_config = WeaponCatalog.ById(ConfigId));

        /// <summary>This instance's external weapon record, or null when there is none. Resolved once.</summary>
        private ExternalWeapon External
        {
            get
            {
                if (!_externalWeaponResolved)
                {
                    // The return value is ignored; on a miss the out parameter leaves
                    // _externalWeapon null, which is then cached like a hit.
                    ExternalWeapons.TryGet(ConfigId, out _externalWeapon);
                    _externalWeaponResolved = true;
                }
                return _externalWeapon;
            }
        }

        /// <summary>
        /// Looked up on every read, not cached.
        /// </summary>
        internal WeaponLandmarks Landmarks => WeaponLandmarkCatalog.ById(ConfigId);

        /// <summary>
        /// Each driver pairs with a resolved flag so an absent component is remembered as null
        /// instead of calling GetComponent on every access.
        /// </summary>
        private ChainsawDriver _chainsaw;
        private bool _chainsawResolved;
        private MeleeSwingDriver _meleeSwing;
        private bool _meleeSwingResolved;
        private ExtinguisherStreamDriver _extinguisher;
        private bool _extinguisherResolved;

        /// <summary>The chainsaw driver component, resolved lazily; null on every weapon that carries none.</summary>
        internal ChainsawDriver Chainsaw
        {
            get
            {
                if (!_chainsawResolved)
                {
                    // Resolved from this GameObject only, not its children.
                    _chainsaw = GetComponent<ChainsawDriver>();
                    _chainsawResolved = true;
                }
                return _chainsaw;
            }
        }

        /// <summary>The melee swing driver component, resolved lazily; null on every weapon that carries none.</summary>
        internal MeleeSwingDriver MeleeSwing
        {
            get
            {
                if (!_meleeSwingResolved)
                {
                    _meleeSwing = GetComponent<MeleeSwingDriver>();
                    _meleeSwingResolved = true;
                }
                return _meleeSwing;
            }
        }

        /// <summary>True on the melee swing weapon, which has no magazine or reload.</summary>
        private bool IsMeleeSwingWeapon
        {
            get
            {
                // Decided by the config's fire mode, not by whether a MeleeSwingDriver component
                // is present.
                WeaponConfig config = Config;
                return config != null && config.FireMode == WeaponFireMode.MeleeSwing;
            }
        }

        /// <summary>The extinguisher stream driver component, resolved lazily; null on every weapon that carries none.</summary>
        internal ExtinguisherStreamDriver Extinguisher
        {
            get
            {
                if (!_extinguisherResolved)
                {
                    _extinguisher = GetComponent<ExtinguisherStreamDriver>();
                    _extinguisherResolved = true;
                }
                return _extinguisher;
            }
        }

        /// <summary>True on the extinguisher weapon, which has no magazine or reload.</summary>
        private bool IsExtinguisherWeapon
        {
            get
            {
                WeaponConfig config = Config;
                return config != null && config.FireMode == WeaponFireMode.ExtinguisherStream;
            }
        }

        /// <summary>
        /// Child transform searched by exact name; used only when the rocket seat is not a usable
        /// spawn anchor.
        /// </summary>
        private const string RocketMuzzleName = "Muzzle";
        /// <summary>
        /// Both cached once found; a miss is searched again on the next call.
        /// </summary>
        private Transform _rocketMuzzle;
        private Transform _rocketSeat;
        /// <summary>
        /// Remember the last logged seat visibility so LogRocketSeat runs on changes and
        /// corrections rather than every frame.
        /// </summary>
        private bool _rocketSeatLoggedVisible;
        private bool _rocketSeatLoggedKnown;
        /// <summary>
        /// Time of the last launch the server accepted; negative infinity makes the first interval
        /// infinite for ValidateLaunch.
        /// </summary>
        private float _lastRocketLaunchAt = float.NegativeInfinity;
        /// <summary>
        /// Time.time when a reload started for rocket seat timing; -1 means no reload is running.
        /// </summary>
        private float _rocketReloadStartedAt = -1f;
        /// <summary>
        /// Playback speed of the current reload animation, used to turn wall time into clip time
        /// for the seat.
        /// </summary>
        private float _rocketReloadSpeed = 1f;

        public CyviMexBase() { }

        /// <summary>
        /// Shared tuning used whenever the config has no Rocket entry.
        /// </summary>
        private static readonly RocketTuning FallbackRocketTuning = new RocketTuning();
        /// <summary>
        /// Static, so the two-second throttle on rejection logs is shared by every launcher
        /// instance.
        /// </summary>
        private static float _nextRocketRejectionLog;

        /// <summary>One delayed fire cue, awaiting its delay.</summary>
        private sealed class PendingFireCue
        {
            /// <summary>
            /// The _fireCueShot value current when the cue was scheduled, compared again when it
            /// finally plays.
            /// </summary>
            internal int            Shot;
            internal float    ShotTime;
            internal AudioClip           Clip;
            internal float          Delay;
            internal float           Hold;
            /// <summary>
            /// The follow-through constant is FollowThroughSlot; CancelPendingFireFollowThrough
            /// removes only entries with that slot.
            /// </summary>
            internal int            Slot;         // -1: the follow-through channel; ≥0: a mechanical clip
            internal float         Volume;
            /// <summary>
            /// Kept so ReleaseEarlierFireCues and CancelPendingFireFollowThrough can stop the
            /// waiting coroutine.
            /// </summary>
            internal Coroutine   Routine;
        }

        /// <summary>One pooled voice that plays fire cues.</summary>
        private sealed class FireCueVoice
        {
            internal AudioSource Source;
            /// <summary>
            /// Bumped each time the voice is reused, so a fade coroutine started for an earlier cue
            /// stops touching the source.
            /// </summary>
            internal int Generation;
            internal float ShotTime;
            /// <summary>
            /// Refire hold of the cue now playing, which ScheduleFireCueFade turns into the delay
            /// before fading.
            /// </summary>
            internal float Hold;
            /// <summary>
            /// Used by AcquireFireCueVoice to steal the voice that started longest ago when all are
            /// busy.
            /// </summary>
            internal float StartedAt;
            internal bool FadeScheduled;
        }

        /// <summary>
        /// When all four voices are playing, the oldest is stopped and reused.
        /// </summary>
        private const int FireCueVoiceCount = 4;
        private const int FollowThroughSlot = -1;
        // Most the prop clip's clock may lag the wall clock when timing reload cues.
        private const float MaxPropClockLagSeconds = 0.25f;

        internal static bool IsValidHolder(CyviMexBase weapon, PlayerControllerB holder)
        {
            // False when either argument is null; otherwise all of living, player-controlled,
            // held, not pocketed and being the holder's current server-side item must hold.
            return holder != null && weapon != null && !holder.isPlayerDead && holder.isPlayerControlled
                   && weapon.isHeld && !weapon.isPocketed && holder.currentlyHeldObjectServer == weapon;
        }

        internal static bool IsServerAuthority(CyviMexBase weapon)
        {
            NetworkManager networkManager = NetworkManager.Singleton;
            // Requires a running NetworkManager acting as server and a spawned weapon.
            return networkManager != null && networkManager.IsServer && weapon != null && weapon.IsSpawned;
        }

        /// <summary>The prop animation attached in <see cref="Start"/>; may be null.</summary>
        internal WeaponPropAnimation PropAnimation => _propAnimation;

        private WeaponPropAnimation _propAnimation;

        /// <summary>
        /// Explicit interface members expose the config id and this grabbable; no legacy shotgun is
        /// ever supplied.
        /// </summary>
        string IY4NGZFpWeapon.FpConfigId => ConfigId;
        GrabbableObject IY4NGZFpWeapon.FpGrabbable => this;
        ShotgunItem IY4NGZFpWeapon.FpLegacyShotgun => null;

        // ---------------------------------------------------------------- item lifecycle

        public override void Start()
        {
            // Base start runs first; the catalog entry is then read fresh rather than through the
            // lazy Config property.
            base.Start();
            _config = WeaponCatalog.ById(ConfigId);
            _audio = GetComponent<AudioSource>();
            // A missing config yields safety off, since the conjunction is false.
            if (!_externallyInitialized)
                SafetyOn = _config != null && _config.StartsWithSafetyOn;
            // The catalog's full magazine applies only when neither a save nor an external grant
            // has set the count.
            if (!_loadedFromSave && !_externallyInitialized && _config != null)
                Magazine = _config.MagazineSize;
            // Drivers and the prop animation are set up after config and magazine so they see the
            // final values.
            NativeWeaponRegistry.RetuneInstance(gameObject, _config);
            _propAnimation = WeaponPropAnimation.Attach(this);
            Chainsaw?.Initialize(this);
            MeleeSwing?.Initialize(this);
            Extinguisher?.Initialize(this);
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Registered on each spawn, before the server's snapshot below is published.
            CyviMexNet.RegisterHandlers();
            // The server sends an authoritative snapshot so every peer starts from its magazine
            // and safety.
            if (IsServer)
                PublishState(authoritative: true);
        }

        public override void OnNetworkDespawn()
        {
            // Reload and follow-through are stopped before the base despawn, while the object is
            // still spawned.
            StopReload();
            CancelPendingFireFollowThrough();
            Chainsaw?.OnDespawned();
            MeleeSwing?.OnDespawned();
            Extinguisher?.OnDespawned();
            base.OnNetworkDespawn();
        }

        public override void EquipItem()
        {
            // Cleared first so a pending placement yaw cannot rotate the weapon once it is held
            // again.
            _placedYawPending = false;
            base.EquipItem();
            // Recorded after the base equip so it names the player now holding the weapon.
            _previousPlayerHeldBy = playerHeldBy;
            if (playerHeldBy != null)
                playerHeldBy.equippedUsableItemQE = true;
            TryDevGrantReserve();
            WeaponSoundRegistry.ApplyToInstance(this);
            Chainsaw?.OnEquipped();
            MeleeSwing?.OnEquipped();
            Extinguisher?.OnEquipped();
            // Both the record and its Equipped callback may be absent; the cue time is passed by
            // reference.
            External?.Equipped?.Invoke(this, ref _externalEquipCueAt);
        }

        /// <summary>
        /// Dev convenience (<c>Plugin.WeaponsDevGrantShells</c>): owner-only, deposits the configured round count
        /// into the reserve when <see cref="AmmoReserve.TryDevGrantOnce"/> allows it.
        /// </summary>
	        private void TryDevGrantReserve()
	        {
	            // Only the owner grants, so a single peer deposits the rounds.
	            if (!IsOwner)
                return;
	            WeaponConfig config = Config;
	            if (config == null || config.AmmoType == WeaponAmmoType.None)
                return;
	            // An absent config entry means a grant of zero rounds.
	            int dev = Plugin.WeaponsDevGrantShells != null ? Plugin.WeaponsDevGrantShells.Value : 0;
	            // AmmoReserve decides whether the grant applies; a refusal ends here without
	            // logging.
	            if (!AmmoReserve.TryDevGrantOnce(config.AmmoType, dev))
                return;
	            Plugin.Log?.LogInfo($"[ZENRIRIXNative] Dev-granted {dev} rounds ({config.AmmoType}) on equip "
	                                 + "(reserve was empty; once per ammo family per save).");
	        }

        public override void PocketItem()
        {
            // After the base pocket, full-auto, reload and pending follow-through are all stopped,
            // and each driver is told the cause was pocketing.
            base.PocketItem();
            _triggerHeld = false;
            StopReload();
            CancelPendingFireFollowThrough();
            Chainsaw?.OnHolderLost(ChainsawCancelReason.Pocket);
            MeleeSwing?.OnHolderLost(MeleeCancelReason.Pocket);
            Extinguisher?.OnHolderLost(ExtinguisherStopReason.Pocket);
        }

        public override void DiscardItem()
        {
            // Cleanup runs before base.DiscardItem, so the holder fields can still be read.
            _triggerHeld = false;
            StopReload();
            CancelPendingFireFollowThrough();
            if (_previousPlayerHeldBy != null)
                _previousPlayerHeldBy.equippedUsableItemQE = false;
            if (Chainsaw != null)
            {
                PlayerControllerB holder = playerHeldBy;
                // ChainsawRules picks the reason from whether a holder remains and whether it is
                // controlled or dead.
                Chainsaw.OnHolderLost(ChainsawRules.DiscardReason(
                    holder != null,
                    holder != null && holder.isPlayerControlled,
                    holder != null && holder.isPlayerDead));
            }
            if (MeleeSwing != null)
            {
                // Falls back to the last equipping player, so a death is still told apart from a
                // plain drop.
                PlayerControllerB holderIfAny = playerHeldBy ?? _previousPlayerHeldBy;
                MeleeSwing.OnHolderLost(holderIfAny != null && holderIfAny.isPlayerDead ? MeleeCancelReason.Death : MeleeCancelReason.Drop);
            }
            if (Extinguisher != null)
            {
                PlayerControllerB holderIfAny = playerHeldBy ?? _previousPlayerHeldBy;
                Extinguisher.OnHolderLost(holderIfAny != null && holderIfAny.isPlayerDead
                    ? ExtinguisherStopReason.Death : ExtinguisherStopReason.Drop);
            }
            base.DiscardItem();
        }

        public override void GrabItemFromEnemy(EnemyAI enemy)
        {
            // Same as EquipItem: an enemy grab cancels any pending placement yaw.
            _placedYawPending = false;
            base.GrabItemFromEnemy(enemy);
            // Set after the base grab; TryGetShotRay and the shot modifiers check it to aim from
            // the weapon itself.
            HeldByEnemy = enemy;
        }

        public override void DiscardItemFromEnemy()
        {
            base.DiscardItemFromEnemy();
            HeldByEnemy = null;
        }

        // Placement faces the placed weapon from the placer's yaw. See PlacedFloorYRot.
        public override void OnPlaceObject()
        {
            // Only the catalog's own native weapons, and not while an enemy holds them, get the
            // placer-facing yaw.
            base.OnPlaceObject();
            if (!WeaponCatalog.IsOwnNative(Config) || HeldByEnemy != null)
                return;
            PlayerControllerB placer = playerHeldBy != null ? playerHeldBy : _previousPlayerHeldBy;
            if (placer == null)
                return;
            _placedPlayerYaw = placer.transform.eulerAngles.y;
            // On the server the yaw is final here; any other peer also keeps it pending so
            // OnTransformParentChanged recomputes it once against the new parent's yaw.
            _placedYawPending = !IsServer;
            floorYRot = PlacedFloorYRot(_placedPlayerYaw, PlacedParentYaw());
        }

        private float PlacedParentYaw()
        {
            // World yaw of the parent, or zero when unparented.
            Transform parent = transform.parent;
            return parent != null ? parent.eulerAngles.y : 0f;
        }

        private void OnTransformParentChanged()
        {
            // Ignored unless a placement yaw is pending and the weapon is neither held by a player
            // nor by an enemy.
            if (!_placedYawPending || isHeld || HeldByEnemy != null)
                return;
            floorYRot = PlacedFloorYRot(_placedPlayerYaw, PlacedParentYaw());
            // Cleared so the floor target is reached again with the new rotation; the pending flag
            // is then consumed so this applies once.
            reachedFloorTarget = false;
            _placedYawPending = false;
        }

        /// <summary>
        /// Picks whichever of the two 180°-apart surface-aligned yaws is nearer the placer's yaw
        /// (both offset by 90°), as a floor rotation in [0, 360).
        /// </summary>
        internal static int PlacedFloorYRot(float playerYaw, float surfaceYaw)
        {
            // Example: player yaw 30 and surface yaw 200 give seat 120 and surface 290; their gap
            // is 170, above 90, so 290+180 wraps to 110, ten degrees from the seat.
            const float floorYOffset = 90f;
            float seatYaw = playerYaw + floorYOffset;
            float surfaceVertical = surfaceYaw + floorYOffset;
            float floorYaw = Mathf.Repeat(Mathf.Abs(Mathf.DeltaAngle(surfaceVertical, seatYaw)) <= 90f
                ? surfaceVertical : surfaceVertical + 180f, 360f);
            // The modulo maps a value that rounds up to 360 back to 0.
            return Mathf.RoundToInt(floorYaw) % 360;
        }

        public override void SetControlTipsForItem()
        {
            // baseTips is the item's own toolTips array, so the rewrites below change it in place.
            string[] baseTips = itemProperties != null ? itemProperties.toolTips : null;
            if (baseTips == null || baseTips.Length == 0)
            {
                // Without authored tips the base behaviour is used unchanged.
                base.SetControlTipsForItem();
                return;
            }

            if (Chainsaw != null)
            {
                if (baseTips.Length > 0)
                    baseTips[0] = ChainsawInput.Tooltip("Rev");
                if (baseTips.Length > 1)
                    baseTips[1] = WeaponReloadInput.Tooltip("Start/rev up");
                HUDManager.Instance?.ChangeControlTipMultiple(baseTips, true, itemProperties);
                return;
            }
            // Melee, extinguisher and trigger-only weapons show the authored tips unchanged.
            if (IsMeleeSwingWeapon)
            {
                HUDManager.Instance?.ChangeControlTipMultiple(baseTips, true, itemProperties);
                return;
            }
            if (IsExtinguisherWeapon)
            {
                HUDManager.Instance?.ChangeControlTipMultiple(baseTips, true, itemProperties);
                return;
            }
            if (Config?.TriggerOnly == true)
            {
                HUDManager.Instance?.ChangeControlTipMultiple(baseTips, true, itemProperties);
                return;
            }
            // Reload tips are applied first, then the last tip becomes the safety prompt, phrased
            // from the current state.
            WeaponReloadInput.ApplyReloadTooltips(baseTips);
            int last = baseTips.Length - 1;
            baseTips[last] = SafetyOn ? "Turn safety off : [Q]" : "Turn safety on : [Q]";
            HUDManager.Instance?.ChangeControlTipMultiple(baseTips, true, itemProperties);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // The chainsaw handles its own input.
            if (Chainsaw != null)
                return;
	            if (IsMeleeSwingWeapon)
	            {
	                MeleeSwingDriver melee = MeleeSwing;
	                // Melee swings start only on the button press and only on the owner.
	                if (melee != null && buttonDown && IsOwner)
	                    melee.LocalPress();
	                return;
	            }
	            if (IsExtinguisherWeapon)
	            {
	                ExtinguisherStreamDriver extinguisher = Extinguisher;
	                // The extinguisher gets both press and release, so the stream can run while
	                // the button is held.
	                if (extinguisher != null && IsOwner)
	                    extinguisher.LocalUse(buttonDown);
	                return;
	            }
            // Full-auto weapons keep firing from Update while the trigger is held.
            if (IsOwner && Config?.FireMode == WeaponFireMode.FullAutoHitscan)
                _triggerHeld = buttonDown;
            // Only a press on the owner can fire, dry-click or reload from here.
            if (!buttonDown || !IsOwner)
                return;
            WeaponConfig config = Config;
            if (config == null)
                return;
            // An external weapon may claim the trigger before the fire cadence gates.
            ExternalWeapon routed = External;
            if (routed != null && routed.ConsumesPrimaryWhile != null && routed.ConsumesPrimaryWhile(this))
            {
                routed.ConsumedPrimary?.Invoke(this);
                return;
            }
            // Even the external record's claim above bypasses this gate, but every path below
            // respects it.
            if (!WeaponFireCadence.CanFire(Time.time, _nextFireTime))
                return;
            // Trigger-only weapons skip safety, reload and magazine checks; FireOnce does not
            // spend a round for them.
            if (config.TriggerOnly)
            {
                ChargeFireGate(config);
                FireOnce(config);
                return;
            }
            // A press during an interruptible reload ends the reload instead of firing, and the
            // gate then holds for the reload's end beat.
            if (TryInterruptReload(config))
                return;
            // Otherwise a press during any reload, local or announced, does nothing.
            if (IsReloading || ReloadInFlight)
                return;
	            // RocketRules maps the magazine, the safety and whether an empty trigger may start
	            // a reload to one action; any action other than reload or dry click fires.
	            switch (RocketRules.ResolveTrigger(
	                    Magazine,
	                    SafetyOn,
	                    WeaponReloadGate.EmptyTriggerStartsReload(config.CanReload, config.EmptyTriggerStartsReload)))
	            {
	                case WeaponTriggerAction.StartReload:
	                    BeginReload(fromTrigger: true);
	                    break;
	                case WeaponTriggerAction.DryClick:
	                    PlayLocalClip(DryFireClip);
	                    // A dry click holds the gate for one fire interval so repeated presses
	                    // click at the fire rate.
	                    HoldFireGate(config.ResolveFireInterval());
	                    break;
	                default:
	                    ChargeFireGate(config);
	                    FireOnce(config);
	                    break;
	            }
        }

        public override void Update()
        {
            base.Update();
            // Runs on every peer and every frame, so each launcher keeps its rocket seat in step
            // with magazine and reload state.
            UpdateRocketSeat();
            if (IsOwner)
                PollSecondaryAction();
            // Everything below is the full-auto loop, active only while ItemActivate left the
            // trigger held.
            if (!_triggerHeld)
                return;
            // The hold is dropped if ownership or the holder is lost or the weapon is pocketed, so
            // it cannot resume later by itself.
            if (!IsOwner || playerHeldBy == null || isPocketed)
            {
                _triggerHeld = false;
                return;
            }
            WeaponConfig config = Config;
            // At empty or with safety on, full auto just stops: no dry click and no automatic
            // reload from this path.
            if (config == null || IsReloading || ReloadInFlight || SafetyOn || Magazine <= 0)
                return;
            if (!WeaponFireCadence.CanFire(Time.time, _nextFireTime))
                return;
            ChargeFireGate(config);
            FireOnce(config);
        }

        /// <summary>
        /// Secondary action for an external weapon, triggered by the portal-grab keybind while the local
        /// player holds the weapon and is free to act.
        /// </summary>
        private void PollSecondaryAction()
        {
            // Nothing is polled unless the weapon is in hand.
            if (!isHeld || isPocketed || playerHeldBy == null)
                return;
            ExternalWeapon routed = External;
            if (routed == null || routed.SecondaryAction == null)
                return;
            PlayerControllerB holder = playerHeldBy;
            // Only the local player's own current item reacts, never a weapon seen in another
            // player's hands.
            if (holder != LocalPlayerLookup.Resolve() || holder.currentlyHeldObjectServer != this)
                return;
            // Any busy state blocks the action: menus, chat, terminal, grabbing, throwing, special
            // animations, a host object that is not the host player, or a slot switch within the
            // last 0.2 seconds.
            if (!holder.IsOwner || !holder.isPlayerControlled || holder.isPlayerDead
                || holder.IsServer && !holder.isHostPlayerObject
                || !holder.equippedUsableItemQE
                || holder.isGrabbingObjectAnimation || holder.isTypingChat || holder.inTerminalMenu
                || holder.inSpecialInteractAnimation || holder.throwingObject
                || holder.quickMenuManager != null && holder.quickMenuManager.isMenuOpen
                || holder.timeSinceSwitchingSlots < 0.2f)
                return;
            InputAction action = Plugin.Keybinds?.PortalGrab;

            // WasPressedThisFrame fires the action once per key press, not every frame it is held.
            if (action != null && action.WasPressedThisFrame())
                routed.SecondaryAction(this);
        }

        private void ChargeFireGate(WeaponConfig config)
        {
            // The window combines the fire interval, the fire cycle time and the mechanical cue
            // delays, so WeaponFireCadence can keep the next shot out until the cues fit.
            HoldFireGate(WeaponFireCadence.ResolveWindowSeconds(
                config.ResolveFireInterval(), config.FireCycleSeconds, FireMechanicalClipDelaySeconds));
        }

        private void HoldFireGate(float seconds)
        {
            // WeaponFireCadence chooses the next time from the current gate, now and the window.
            _nextFireTime = WeaponFireCadence.NextFireTime(_nextFireTime, Time.time, seconds);
        }

        private bool TryInterruptReload(WeaponConfig config)
        {
            // Only an interruptible reload that this peer is actually running can be cut short.
            if (config == null || !config.ReloadIsInterruptible || !ReloadInFlight)
                return false;
            // Once every round is committed, the reload's tail is no longer interruptible.
            if (_reloadCommitsDone)
                return false;
            // Requires rounds already in the magazine and safety off, since the press is meant to
            // fire soon after.
            if (Magazine <= 0)
                return false;
            if (SafetyOn)
                return false;
            // Read before StopReload, which resets the scale to 1.
            float durationScale = _reloadDurationScale;
            StopReload();
            AudioClip endClip = ReloadStageEndClip != null ? ReloadStageEndClip : ReloadFinishClip;
            // The stage end clip gets the stage volume; the plain finish clip plays at 1.
            PlayLocalClip(endClip, ReloadStageEndClip != null ? StageClipVolume(endClip) : 1f);
            // The end beat is scaled with the reload's own multiplier, so faster reloads unlock
            // firing sooner.
            HoldFireGate(LguFirearmMath.ScaleReloadBeat(config.ReloadEndSeconds, durationScale));
            return true;
        }

        /// <summary>
        /// Fires one round: spends the magazine, applies the shot locally and publishes it for peers.
        /// </summary>
        private void FireOnce(WeaponConfig config)
        {
            // A reload announced by the owner or run locally blocks firing even when a caller
            // already checked.
            if (IsReloading || ReloadInFlight)
                return;
            // With no camera and no enemy holder, nothing is spent or sent.
            if (!TryGetShotRay(out Vector3 rayOrigin, out Vector3 aim))
                return;
            // Spread is sampled before OnShotFired updates accuracy, so this shot uses the
            // accuracy from before it.
            float spreadDegrees = WeaponAccuracy.Sample(playerHeldBy, config);
            if (!config.TriggerOnly)
                Magazine--;
            // The crosshair signal is recorded only on the machine of the player who fired.
            if (playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance?.localPlayerController)
                global::MelvoDex.Interactive.Feedback.CrosshairSignals.RecordCommittedLocalShot();
            // One id, used by the local apply and every peer; 0 is skipped on wraparound.
            uint shotId = _nextShotId++;
            // Zero is skipped because it would never pass the echo check in OnRemoteShot.
            if (_nextShotId == 0)
                _nextShotId = 1;
            // Recorded before ApplyShot and PublishShot run, so when this shot's echo reaches
            // OnRemoteShot the owner recognises it, and the late echo of any earlier shot, and
            // skips it instead of applying it twice.
            _lastAppliedShotId = shotId;      // our own echo, when it lands, must not apply the shot again
            // Modifiers are resolved once on the owner and sent with the shot, so every peer
            // applies the same ones.
            LguShotModifiers lgu = BetterArmory.LguFirearmBridge.ResolveShotModifiers(playerHeldBy, HeldByEnemy != null);
	            ApplyShot(shotId, rayOrigin, aim, spreadDegrees, playerHeldBy, lgu);
	            CyviMexNet.PublishShot(NetworkObjectId, shotId, rayOrigin, aim, spreadDegrees, lgu);
	            // The state snapshot follows the shot so peers also receive the new magazine
	            // count.
	            PublishState();
	            WeaponAccuracy.OnShotFired(config);
	        }

	        private bool TryGetShotRay(out Vector3 origin, out Vector3 direction)
	        {
	            // Defaults apply only when no ray is returned.
	            origin = Vector3.zero;
	            direction = Vector3.forward;
	            PlayerControllerB shooter = playerHeldBy;
	            // A player holder aims from the gameplay camera, so the ray starts at the eye
	            // rather than the barrel.
	            Camera camera = shooter != null ? shooter.gameplayCamera : null;
	            if (camera != null)
	            {
	                Transform aimTransform = camera.transform;
	                origin = aimTransform.position;
	                direction = aimTransform.forward;
	                return true;
	            }

            // An enemy holder has no camera: the weapon's own facing is the aim.
            if (HeldByEnemy != null)
            {
                origin = transform.position;
                direction = transform.forward;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The shared shot procedure run by the owner and every peer: animations, audio, muzzle flash,
        /// then the rocket launch or the hitscan impacts.
        /// </summary>
	        private void ApplyShot(uint shotId, Vector3 origin, Vector3 forward, float spreadDegrees,
	                               PlayerControllerB firedBy, LguShotModifiers lgu)
	        {
	            // Runs identically on the owner, from FireOnce, and on peers, from OnRemoteShot;
	            // only the recoil and owner-only hooks depend on which peer runs it.
	            WeaponConfig config = Config;
	            if (config == null)
	                return;
	            // A shot ends any mirrored reload state on this peer.
	            IsReloading = false;
	            _rocketReloadStartedAt = -1f;    // a fire interrupts the reload
            WeaponThirdPersonAnimation.OnNativeWeaponFired(this, playerHeldBy);
            if (isHeld && playerHeldBy != null)
                SetBodyTrigger("ShootShotgun");
            // Callers have already spent the round, so an empty magazine here marks the last shot.
            WeaponFirstPersonAnimation.OnWeaponFired(this, playerHeldBy, Magazine <= 0);
	            _propAnimation?.PlayFire(Magazine <= 0);
	            bool fireRocket = config.FireMode == WeaponFireMode.RocketProjectile;
	            if (fireRocket)
	                UpdateRocketSeat();
	            PlayShotAudio(config);
	            PlayFireMechanicalAudio();
	            ExternalWeapon routed = External;
	            if (routed != null && routed.SharedShot != null)
	                routed.SharedShot(this, IsOwner && firedBy != null && firedBy == LocalPlayerLookup.Resolve());
	            // External-shot weapons skip the muzzle flash, impacts and rocket; the owner hands the shot to the record.
	            if (config.FireMode == WeaponFireMode.ExternalShot)
	            {
	                if (IsOwner && firedBy != null && firedBy == LocalPlayerLookup.Resolve())
	                {
	                    WeaponRecoil.ApplyKick(firedBy, config);
	                    routed?.OwnerShot?.Invoke(this, origin, forward);
	                }
	                return;
	            }
	            // Only the muzzle flash is guarded; failures further on propagate.
	            try
	            {
	                WeaponMuzzleFlash.Play(gameObject, Landmarks, MuzzleFlashPrefabName, forward,
	                                       Mathf.Max(0.01f, MuzzleFlashScale), this, playerHeldBy,
	                                       config.VanillaFlareScale);
	            }
	            catch (Exception flashFailure)
	            {
	                // A missing muzzle flash must never stop the shot itself.
	                if (LogGate.Once("BetterArmory.WeaponVfx.muzzleFlash:" + ConfigId, LogScope.Round))
	                {
	                    Plugin.Log?.LogWarning($"[BetterArmory.WeaponVfx] Muzzle flash '{MuzzleFlashPrefabName}' on '{ConfigId}' "
	                                           + $"threw: {flashFailure.Message}; shots fire without it this round; check the prefab and its bundle.");
	                    Plugin.Log?.LogDebug(flashFailure.ToString());
	                }
	            }
            if (fireRocket)
            {
                if (IsOwner && firedBy != null)
                {
                    WeaponRecoil.ApplyKick(firedBy, config);
                    HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
                }
                LaunchRocket(config, shotId, origin, forward);
                return;
            }
	            // Every peer passes the same object id and shot id, so ResolveShot receives the
	            // same seed everywhere.
	            uint seed = CyviMexNet.DeriveSeed(NetworkObjectId, shotId);
	            // The resolved hits are played at full intensity with the weapon's ammo type.
	            WeaponImpactEffects.PlayShotImpacts(
	                CyviMexBallistics.ResolveShot(this, config, origin, forward, seed, spreadDegrees,
	                    firedBy, lgu),
	                1f, config.AmmoType);
	            // Owner-side only: recoil kick.
            if (IsOwner && firedBy != null)
                WeaponRecoil.ApplyKick(firedBy, config);
        }

        private void LaunchRocket(WeaponConfig config, uint shotId, Vector3 origin, Vector3 forward)
        {
            try
            {
                // The role comes from server and owner status; a peer whose role is neither case
                // spawns nothing here.
                switch (RocketRules.ResolveFireRole(IsServer, IsOwner))
                {
                    case RocketFireRole.SpawnAuthoritativeAndBroadcast:
                        ServerLaunchRocket(config, shotId, origin, forward);
                        break;
                    case RocketFireRole.SpawnPredicted:
                        ResolveRocketLaunch(origin, forward, out Vector3 predictedSpawn, out Vector3 predictedDirection);
                        RocketProjectile.SpawnPredicted(this, shotId, predictedSpawn, predictedDirection,
                                                        config.Rocket ?? FallbackRocketTuning, playerHeldBy);
                        break;
                }
            }
            catch (Exception exception)
            {
                // Failures are logged at most once every 30 seconds.
                if (LogGate.Every("BetterArmory.Rocket.launch", 30d))
                    Plugin.Log?.LogWarning($"[ZENRIRIXRocket] '{ConfigId}' launch failed: {exception}");
            }
        }

        /// <summary>Server-side launch: validates the claimed shot against the holder, then spawns the rocket
        /// and publishes the launch.</summary>
        private void ServerLaunchRocket(WeaponConfig config, uint shotId, Vector3 origin, Vector3 forward)
        {
            // The server checks the holder and the claimed ray before spawning, since the origin
            // and forward came from the owner.
            PlayerControllerB holder = playerHeldBy;
            Camera camera = holder != null ? holder.gameplayCamera : null;
            float now = Time.time;
            // Besides the holder checks, the ray components, the gap between origin and camera
            // (infinite with no camera) and the time since the last accepted launch feed the
            // verdict.
            RocketLaunchVerdict verdict = RocketRules.ValidateLaunch(
                holder != null,
                isHeld,
                isPocketed,
                holder != null && holder.isPlayerDead,
                holder != null && holder.currentlyHeldObjectServer == this,
                holder != null && holder.actualClientId == OwnerClientId,
                origin.x, origin.y, origin.z,
                forward.x, forward.y, forward.z,
                camera != null ? Vector3.Distance(origin, camera.transform.position) : float.PositiveInfinity,
                now - _lastRocketLaunchAt);
            if (verdict != RocketLaunchVerdict.Accept)
            {
                // Rejections are logged at most once every two seconds across all launchers.
                if (Time.unscaledTime >= _nextRocketRejectionLog)
                {
                    _nextRocketRejectionLog = Time.unscaledTime + 2f;
                    Plugin.Log?.LogMessage($"[ZENRIRIXRocket] rejected launch weapon={NetworkObjectId} shot={shotId} reason={verdict} "
                        + $"holder={(holder != null ? holder.actualClientId.ToString() : "none")} owner={OwnerClientId}");
                }
                return;
            }
            // Recorded before spawning, so a failed spawn still counts toward the next launch
            // interval.
            _lastRocketLaunchAt = now;
            ResolveRocketLaunch(origin, forward, out Vector3 spawn, out Vector3 direction);
            RocketTuning rocket = config.Rocket ?? FallbackRocketTuning;
            uint rocketObjectId = RocketProjectile.SpawnAuthoritative(this, spawn, direction, rocket, holder);
            // Zero means no rocket object was spawned, so no launch is published.
            if (rocketObjectId == 0)
                return;
            RocketNet.PublishLaunch(NetworkObjectId, shotId, rocketObjectId, spawn, direction,
                                    rocket.SpeedMetersPerSecond, rocket.GravityMetersPerSecondSquared,
                                    rocket.MaxFlightSeconds, holder.actualClientId);
        }

        private void ResolveRocketLaunch(Vector3 origin, Vector3 forward, out Vector3 spawn, out Vector3 direction)
        {
            // A near-zero forward falls back to the weapon's own facing.
            Vector3 aim = forward.sqrMagnitude > 0.000001f ? forward.normalized : transform.forward;
            int layerMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            // The seat is preferred; the muzzle is searched only when the seat is missing or
            // rejected by distance from the origin.
            Transform seat = FindRocketSeat();
            bool seatAvailable = RocketRules.UsesSpawnAnchor(seat != null,
                seat != null ? Vector3.Distance(seat.position, origin) : float.PositiveInfinity);
            Transform muzzle = seatAvailable ? null : FindRocketMuzzle();
            bool muzzleAvailable = RocketRules.UsesSpawnAnchor(muzzle != null,
                muzzle != null ? Vector3.Distance(muzzle.position, origin) : float.PositiveInfinity);
            RocketSpawnSource candidate = RocketRules.ResolveSpawnCandidate(seatAvailable, muzzleAvailable);
            // With neither anchor, the rocket starts 0.75 metres along the aim.
            Vector3 preferred = candidate switch
            {
                RocketSpawnSource.Muzzle => muzzle.position,
                RocketSpawnSource.Seat => seat.position,
                _ => origin + aim * 0.75f
            };
            // A wall between the eye and the anchor makes RocketRules fall back to spawning at the
            // origin itself.
            bool preferredBlocked = Physics.Linecast(origin, preferred, layerMask, QueryTriggerInteraction.Ignore);
            spawn = RocketRules.ResolveSpawnSource(candidate, preferredBlocked) == RocketSpawnSource.AimOrigin
                ? origin : preferred;
            // The aim target is the first hit within 200 metres, or the point 200 metres along the
            // aim.
            Vector3 target = Physics.Raycast(origin, aim, out RaycastHit aimProbe, 200f, layerMask,
                                             QueryTriggerInteraction.Ignore)
                ? aimProbe.point : origin + aim * 200f;
            Vector3 aimDirection = target - spawn;
            // Steering from the spawn point to the target lets the rocket converge on the
            // crosshair: a seat 0.5 metres below the eye and a target 20 metres away tilt it about
            // 1.4 degrees, if RocketRules accepts that angle.
            direction = aimDirection.sqrMagnitude > 0.000001f
                && RocketRules.AcceptsAimCorrection(Vector3.Angle(aim, aimDirection))
                ? aimDirection.normalized : aim;
        }
        private Transform FindRocketMuzzle()
        {
            // Searched each call while still missing, so a muzzle added later is found.
            if (_rocketMuzzle == null)
                _rocketMuzzle = WeaponPropAnimation.FindDescendantByExactName(transform, RocketMuzzleName);
            return _rocketMuzzle;
        }

        private Transform FindRocketSeat()
        {
            if (_rocketSeat == null)
                _rocketSeat = WeaponPropAnimation.FindDescendantByExactName(transform, "RocketSeat");
            return _rocketSeat;
        }

        /// <summary>
        /// Mirrors the magazine/reload state onto the launcher's rocket: world seat visibility through the
        /// prop animation and, for the local holder, the first-person prop.
        /// </summary>
        private void UpdateRocketSeat()
        {
            // Reads the cached field, so the seat is left alone until Start has loaded a config.
            WeaponConfig config = _config;
            if (config == null || config.FireMode != WeaponFireMode.RocketProjectile)
                return;
            // The first-person prop shows a rocket whenever one is loaded or any reload is
            // running; the world seat follows RocketRules' stricter timing instead.
            bool shouldShow = Magazine > 0 || IsReloading || ReloadInFlight;
            float now = Time.time;
            bool worldRocketSeated = RocketRules.IsWorldRocketSeated(
                Magazine, IsReloading, _rocketReloadStartedAt, _rocketReloadSpeed, now, 1.8f);
            bool seatCorrected = false;
            WeaponPropAnimation rocketProp = _propAnimation;
            if (rocketProp != null)
            {
                rocketProp.SetRocketSeatVisible(worldRocketSeated);
                // Clip time is elapsed time times the reload speed: 1 second at speed 1.25 is 1.25
                // seconds of clip. Speed is floored at 0.01.
                float clipElapsedSeconds = _rocketReloadStartedAt >= 0f
                    ? (now - _rocketReloadStartedAt) * Mathf.Max(_rocketReloadSpeed, 0.01f) : 0f;
                seatCorrected = rocketProp.EnsureLauncherRocketSeated(worldRocketSeated, IsReloading,
                                                                            clipElapsedSeconds);
            }
            // Logged on each change of visibility and whenever the seat was corrected; never per frame.
            if (seatCorrected || !_rocketSeatLoggedKnown || _rocketSeatLoggedVisible != worldRocketSeated)
            {
                _rocketSeatLoggedKnown = true;
                _rocketSeatLoggedVisible = worldRocketSeated;
                LogRocketSeat(worldRocketSeated, seatCorrected, now, rocketProp);
            }
            // Only the local holder's first-person prop is updated.
            if (playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance?.localPlayerController)
                WeaponFirstPersonAnimation.SetPropRocketSeatVisible(this, shouldShow);
        }

        private void LogRocketSeat(bool seatVisible, bool corrected, float now, WeaponPropAnimation prop)
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Labels the weapon as unheld, held by the local player, or held by someone else.
            string peer = playerHeldBy == null ? "unheld" : playerHeldBy == local ? "owner" : "observer";
            // Invariant culture keeps the decimal separator the same on every machine's log.
            CultureInfo culture = CultureInfo.InvariantCulture;
            string sinceReload = _rocketReloadStartedAt >= 0f ? (now - _rocketReloadStartedAt).ToString("0.00", culture) : "-";
            Plugin.Log?.LogInfo(
                $"[ZENRIRIXRocket] seat visible={seatVisible} weapon={NetworkObjectId} peer={peer} "
                + $"magazine={Magazine} reloading={IsReloading} sinceReload={sinceReload} "
                + $"speed={_rocketReloadSpeed.ToString("0.00", culture)} corrected={corrected} "
                + (prop != null ? prop.DescribeRocketSeat() : "prop=none"));
        }

        // ---------------------------------------------------------------- audio routing

        /// <summary>
        /// The weapon's shot report on its own shot source, plus the audible noise for enemies.
        /// </summary>
        private void PlayShotAudio(WeaponConfig config)
        {
            // Created once and reused for every shot.
            if (_shotAudio == null)
                _shotAudio = WeaponSoundRegistry.AddShotSource(gameObject);
            AudioClip clip = PickFireClip(out bool authored);
            if (_shotAudio != null && clip != null)
            {
                // Each shot gets a pitch between 0.94 and 1.06.
                _shotAudio.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                _shotAudio.PlayOneShot(clip, ClipVolume(authored));
                // The same clip is handed to walkie-talkie transmission.
                WalkieTalkie.TransmitOneShotAudio(_shotAudio, clip);
            }
            // Enemy noise is raised for every shot, even when no clip plays.
            RoundManager.Instance?.PlayAudibleNoise(
                transform.position, config.ShotNoiseRange, config.ShotNoiseLoudness,
                0, isInElevator && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed, 1840);
        }

        /// <summary>
        /// Plays the shot's mechanical clips (each after its own delay) and the follow-through cue. With
        /// refire hold times configured, a new shot fades or drops the cues of the previous one.
        /// </summary>
        private void PlayFireMechanicalAudio()
        {
            // Either mode may run: plain mechanical clips when no refire holds are configured, or
            // pooled cues that a refire can fade or cancel.
            WeaponConfig config = Config;
            float[] holds = config != null ? config.FireMechanicalRefireHoldSeconds : null;
            bool hasWorldCues = FireMechanicalClips != null && FireMechanicalClips.Length > 0;
            AudioClip followThrough = FireFollowThroughClip;
            if (!hasWorldCues && followThrough == null)
                return;
            int shot = 0;
            float shotTime = Time.time;
            // A new shot number and a release of earlier cues happen only when something goes
            // through the voice pool; otherwise the shot stays zero.
            if (hasWorldCues && holds != null || followThrough != null)
            {
                shot = ++_fireCueShot;
                ReleaseEarlierFireCues(shotTime);
            }
            if (hasWorldCues)
            {
                for (int i = 0; i < FireMechanicalClips.Length; i++)
                {
                    AudioClip clip = FireMechanicalClips[i];
                    if (clip == null) continue;
                    float delay = FireMechanicalClipDelaySeconds != null && i < FireMechanicalClipDelaySeconds.Length
                        ? Mathf.Max(0f, FireMechanicalClipDelaySeconds[i]) : 0f;
                    // Without holds a clip plays directly or after an untracked delay that no
                    // refire, pocket or discard can cancel.
                    if (holds == null)
                    {
                        if (delay <= 0f)
                            PlayLocalClip(clip, ClipVolume(ApplyAuthoredGainToFireMechanicalClips));
                        else
                            StartCoroutine(PlayFireMechanicalClipAfterDelay(clip, delay));
                    }
                    else
                    {
                        // With holds each clip gets its own refire hold by index and uses its
                        // index as slot.
                        ScheduleFireCue(shot, shotTime, clip, delay,
                                        WeaponFireCadence.RefireHoldSeconds(holds, i), slot: i,
                                        ClipVolume(ApplyAuthoredGainToFireMechanicalClips));
                    }
                }
            }
            if (followThrough != null)
                ScheduleFireCue(shot, shotTime, followThrough,
                                Mathf.Max(0f, FireFollowThroughDelaySeconds), hold: 0f,
                                slot: FollowThroughSlot, ClipVolume(false));
        }

        private IEnumerator PlayFireMechanicalClipAfterDelay(AudioClip clip, float delaySeconds)
        {
            // This coroutine is not tracked, so it plays even after a refire or holster.
            yield return new WaitForSeconds(delaySeconds);
            PlayLocalClip(clip, ClipVolume(ApplyAuthoredGainToFireMechanicalClips));
        }

        /// <summary>
        /// A refire stops pending cues the cadence cancels, clears the pending list and schedules a fade on
        /// every voice still playing.
        /// </summary>
        private void ReleaseEarlierFireCues(float now)
        {
            // A pending cue that the cadence does not cancel is left running but still dropped
            // from the list; when it plays later its shot no longer matches, so it fades at once.
            for (int i = 0; i < _pendingFireCues.Count; i++)
            {
                PendingFireCue pending = _pendingFireCues[i];
                if (WeaponFireCadence.RefireCancelsPendingCue(now - pending.ShotTime, pending.Delay)
                    && pending.Routine != null)
                    StopCoroutine(pending.Routine);
            }
            _pendingFireCues.Clear();
            if (_fireCueVoices == null)
                return;
            for (int i = 0; i < _fireCueVoices.Count; i++)
            {
                FireCueVoice voice = _fireCueVoices[i];
                // Voices already fading, destroyed or idle are skipped, so each voice gets at most
                // one fade.
                if (voice.FadeScheduled || voice.Source == null || !voice.Source.isPlaying)
                    continue;
                ScheduleFireCueFade(voice, now);
            }
        }

        private void CancelPendingFireFollowThrough()
        {
            // Only the follow-through slot is cancelled; mechanical cues are left to play.
            for (int i = _pendingFireCues.Count - 1; i >= 0; i--)
            {
                PendingFireCue pending = _pendingFireCues[i];
                if (pending.Slot != FollowThroughSlot)
                    continue;
                if (pending.Routine != null)
                    StopCoroutine(pending.Routine);
                _pendingFireCues.RemoveAt(i);
            }
        }

        private void ScheduleFireCue(int shot, float shotTime, AudioClip clip, float delay,
                                     float hold, int slot, float volume)
        {
            // Zero delay plays now and is never listed as pending.
            if (delay <= 0f)
            {
                PlayFireCue(shot, shotTime, clip, hold, volume);
                return;
            }
            PendingFireCue pending = new PendingFireCue
            {
                Shot      = shot,
                ShotTime  = shotTime,
                Clip      = clip,
                Delay     = delay,
                Hold      = hold,
                Slot      = slot,
                Volume    = volume
            };
            _pendingFireCues.Add(pending);
            // The routine yields on its wait first, so the entry is listed before it can remove
            // itself.
            pending.Routine = StartCoroutine(PlayFireCueAfterDelay(pending));
        }

        private IEnumerator PlayFireCueAfterDelay(PendingFireCue pending)
        {
            yield return new WaitForSeconds(pending.Delay);
            // Removed before playing so a refire during playback no longer sees it as pending.
            _pendingFireCues.Remove(pending);
            PlayFireCue(pending.Shot, pending.ShotTime, pending.Clip, pending.Hold, pending.Volume);
        }

        /// <summary>
        /// Plays one fire cue on a pooled voice hosted on the held emitter (or the weapon when unheld); a cue
        /// from an earlier shot is faded at once.
        /// </summary>
        private void PlayFireCue(int shot, float shotTime, AudioClip clip, float hold,
                                 float volume)
        {
            AudioSource source;
            Transform host;
            // While held in hand, the held emitter's source serves as the settings template and is
            // kept following the bore for the clip's length.
            if (isHeld && !isPocketed && playerHeldBy != null)
            {
                HeldFoleyEmitter foley = EnsureHeldFoley();
                source = foley.PrepareVoiceHost(clip.length);
                host = foley.transform;
            }
            else
            {
                // Unheld or pocketed, the weapon's own source is the template and the weapon is
                // the host.
                if (_audio == null)
                    _audio = GetComponent<AudioSource>();
                source = _audio;
                host = transform;
            }
            if (source == null)
                return;
            FireCueVoice voice = AcquireFireCueVoice();
            AudioSource voiceSource = voice.Source;
            Transform voiceTransform = voiceSource.transform;
            // Voices are reparented to the current host so they move with it, and sit at its
            // origin.
            if (voiceTransform.parent != host)
                voiceTransform.SetParent(host, worldPositionStays: false);
            voiceTransform.localPosition = Vector3.zero;
            CopyFireCueVoiceSettings(source, voiceSource);
            // The generation bump invalidates any fade still running on this voice from an earlier
            // cue.
            voice.Generation++;
            voice.ShotTime = shotTime;
            voice.Hold = hold;
            voice.StartedAt = Time.time;
            voice.FadeScheduled = false;
            // Reset because an earlier fade may have lowered the volume.
            voiceSource.volume = 1f;
            voiceSource.PlayOneShot(clip, volume);
            // A cue from an earlier shot fades right away so it cannot ring over the new one.
            if (shot != _fireCueShot)
                ScheduleFireCueFade(voice, Time.time);
        }

        private FireCueVoice AcquireFireCueVoice()
        {
            // Choice order: recreate a destroyed source, reuse an idle voice, add a voice up to
            // the cap, otherwise stop and reuse the oldest.
            if (_fireCueVoices == null)
                _fireCueVoices = new List<FireCueVoice>(FireCueVoiceCount);
            FireCueVoice oldestVoice = null;
            for (int i = 0; i < _fireCueVoices.Count; i++)
            {
                FireCueVoice voice = _fireCueVoices[i];
                if (voice.Source == null)
                {
                    voice.Source = CreateFireCueVoiceSource();
                    return voice;
                }
                if (!voice.Source.isPlaying)
                    return voice;
                if (oldestVoice == null || voice.StartedAt < oldestVoice.StartedAt)
                    oldestVoice = voice;
            }
            if (_fireCueVoices.Count < FireCueVoiceCount)
            {
                FireCueVoice voice = new FireCueVoice { Source = CreateFireCueVoiceSource() };
                _fireCueVoices.Add(voice);
                return voice;
            }
            // Reached only with four voices all playing, so the loop always set oldestVoice.
            oldestVoice.Source.Stop();
            return oldestVoice;
        }

        private AudioSource CreateFireCueVoiceSource()
        {
            // Created under the weapon; PlayFireCue moves it to the host it plays from.
            GameObject go = new GameObject("ZENRIRIX_FireCueVoice");
            go.transform.SetParent(transform, false);
            AudioSource voiceSource = go.AddComponent<AudioSource>();
            voiceSource.playOnAwake = false;
            return voiceSource;
        }

        private static void CopyFireCueVoiceSettings(AudioSource from, AudioSource to)
        {
            to.outputAudioMixerGroup = from.outputAudioMixerGroup;
            to.spatialBlend = from.spatialBlend;
            to.rolloffMode = from.rolloffMode;
            // The custom rolloff curve is copied only when the template uses it.
            if (from.rolloffMode == AudioRolloffMode.Custom)
                to.SetCustomCurve(AudioSourceCurveType.CustomRolloff, from.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            to.minDistance = from.minDistance;
            to.maxDistance = from.maxDistance;
            to.dopplerLevel = from.dopplerLevel;
            to.spread = from.spread;
            // Pitch is copied too, so the template's pitch also applies to the cue.
            to.pitch = from.pitch;
        }

        private void ScheduleFireCueFade(FireCueVoice voice, float now)
        {
            // WeaponFireCadence turns the hold and the time since the voice's shot into how long
            // to wait before fading.
            float elapsed = now - voice.ShotTime;
            float delay = WeaponFireCadence.RefireFadeDelaySeconds(voice.Hold, elapsed);
            voice.FadeScheduled = true;
            StartCoroutine(FadeFireCueVoice(voice, voice.Generation, delay));
        }

        private IEnumerator FadeFireCueVoice(FireCueVoice voice, int generation,
                                             float delay)
        {
            // Zero or negative delay starts fading in the same frame.
            if (delay > 0f)
                yield return new WaitForSeconds(delay);
            AudioSource source = voice.Source;
            float fadeStart = Time.time;
            float from = source != null ? source.volume : 0f;
            // Ends when the voice is reused (generation changed), the source is gone or it stopped
            // playing.
            while (voice.Generation == generation && source != null && source.isPlaying)
            {
                float gain = WeaponFireCadence.RefireFadeGain(Time.time - fadeStart);
                if (gain <= 0f)
                {
                    source.Stop();
                    break;
                }
                // Gain scales the volume at fade start: with a start volume of 1 and gain 0.5 the
                // voice plays at 0.5.
                source.volume = from * gain;
                yield return null;
            }
        }

        // ---------------------------------------------------------------- replication-derived peer path

        /// <summary>Applied on every peer for each published shot; the owner skips its own echo.</summary>
        internal void OnRemoteShot(uint shotId, Vector3 origin, Vector3 forward,
                                   float spreadDegrees, LguShotModifiers lgu)
        {
            // The signed difference survives wraparound: last 5 and incoming 5 give 0 and are
            // skipped, incoming 6 gives -1 and applies, and last 2 after a wrap against incoming
            // 4294967295 gives 3 and is skipped. Non-owners apply every shot.
            if (IsOwner && unchecked((int)(_lastAppliedShotId - shotId)) >= 0)
                return;

            // Melee and extinguisher weapons never apply a replicated shot here.
            if (IsMeleeSwingWeapon)
                return;
            if (IsExtinguisherWeapon)
                return;
            if (Config?.TriggerOnly != true)
                Magazine = Mathf.Max(0, Magazine - 1);
            ApplyShot(shotId, origin, forward, spreadDegrees, playerHeldBy, lgu);
        }

        // ---------------------------------------------------------------- secondary input

        public override void ItemInteractLeftRight(bool right)
        {
            // Left toggles safety and right requests a reload; the base handler always runs first.
            base.ItemInteractLeftRight(right);
            if (playerHeldBy == null)
                return;
            if (Chainsaw != null)
            {
                // The chainsaw uses only a right press that came from the reload key dispatch, on
                // the owner.
                if (right && IsOwner && WeaponReloadInput.IsReloadKeyDispatch)
                    Chainsaw.LocalRequestPull();
                return;
            }
            if (IsMeleeSwingWeapon)
                return;
            if (IsExtinguisherWeapon)
                return;
            if (Config?.TriggerOnly == true)
                return;
            if (!right)
            {
                ToggleSafety();
                return;
            }
            // On the owner a right interact only reloads when WeaponReloadInput accepts it;
            // BeginReload itself refuses on any non-owner.
            if (IsOwner && !WeaponReloadInput.AcceptRightInteractReload)
                return;
            WeaponConfig config = Config;
            if (config != null && !WeaponReloadGate.AllowsInteractReload(config.CanReload))
                return;
            // A missing config treats the magazine size as 1, though BeginReload then refuses
            // anyway.
            int magazineSize = config != null ? config.MagazineSize : 1;
            if (!IsReloading && !ReloadInFlight && Magazine < magazineSize)
                BeginReload();
        }

        private void ToggleSafety()
        {
            // Non-owners only flip, animate and play the clip; the owner also updates its tip and
            // publishes.
            SafetyOn = !SafetyOn;
            SetBodyTrigger("SwitchGunSafety");
            PlayLocalClip(SafetyOn ? SafetyOnClip : SafetyOffClip);
            if (!IsOwner)
                return;
            HUDManager hud = HUDManager.Instance;
            // The tip index is the authored tooltip count, or 3 when there are none, and is
            // written only when the HUD has that many lines.
            int safetyTipIndex = itemProperties != null && itemProperties.toolTips != null
                ? itemProperties.toolTips.Length
                : 3;
            if (hud != null && hud.controlTipLines != null && safetyTipIndex < hud.controlTipLines.Length)
                hud.ChangeControlTip(safetyTipIndex, SafetyOn ? "Turn safety off : [Q]" : "Turn safety on : [Q]");
            PublishState();
        }

        // ---------------------------------------------------------------- authoritative reserve reload

        /// <summary>
        /// Starts a reload: plans how many rounds to draw from the reserve (returning ejected unspent rounds
        /// first), announces it to peers and runs the reload routine. A zero draw only dry-clicks.
        /// </summary>
        private void BeginReload(bool fromTrigger = false)
        {
            // Melee weapons never reload.
            if (IsMeleeSwingWeapon)
                return;
            if (!IsOwner || IsReloading || ReloadInFlight)
                return;
            WeaponConfig config = Config;
            if (config == null)
                return;
            if (!WeaponReloadGate.AllowsBeginReload(config.CanReload))
                return;
            // A weapon that ejects unspent rounds refuses to reload until the grab correction
            // window ends or an authoritative snapshot clears it.
            if (config.ReloadEjectsUnspent && Time.realtimeSinceStartup < _grabCorrectionDeadline)
                return;
            int reserve = AmmoReserve.Get(config.AmmoType);
            // RocketRules plans the draw from size, magazine, fill and eject rules and the
            // reserve; a negative draw aborts silently.
            int draw = RocketRules.ResolveReloadPlan(
                config.MagazineSize, Magazine, config.ReloadFillsMagazine, config.ReloadEjectsUnspent,
                reserve, out int spentToEject);
            if (draw < 0)
                return;
            // Nothing to draw only dry-clicks; from a trigger press the fire gate holds too so
            // clicks keep the fire rate.
            if (draw == 0)
            {
                PlayLocalClip(DryFireClip);
                if (fromTrigger)
                    HoldFireGate(config.ResolveFireInterval());
                return;
            }
            // Clears leftover reload flags; no routine is running here because of the check above.
            StopReload();

            if (spentToEject > 0)
            {
                // Unspent rounds go back to the reserve and the magazine empties before the new
                // rounds are counted.
                AmmoReserve.ReturnUnspent(config.AmmoType, spentToEject);
                Magazine = 0;
            }
            // Example: after ejecting, 0 plus a draw of 6 targets 6.
            int magazineAfter = Magazine + draw;
            // Read after the eject, so an ejecting reload always counts as from empty.
            bool wasEmpty = Magazine <= 0;
            IsReloading = true;
            _reloadCommittedRounds = 0;
            _reloadEjectedRounds = spentToEject;
            _reloadDurationScale = BetterArmory.LguFirearmBridge.ResolveReloadDurationScale(
                playerHeldBy, HeldByEnemy != null);
            if (spentToEject > 0)
            {
                // The emptied magazine is published at once, ahead of the reload announcement.
                PublishState();
                MelvoDex.HUD.AmmoCounterHud.RequestImmediateRefresh();
            }
            // Peers receive the target magazine, scale, draw and empty flag to mirror the reload
            // without waiting for commits.
            CyviMexNet.PublishReload(NetworkObjectId, true, magazineAfter, _reloadDurationScale, draw, wasEmpty);
            _reloadRoutine = StartCoroutine(ReloadRoutine(config, wasEmpty, draw, _reloadDurationScale));
            BetterArmory.Plugin.Log?.LogInfo($"[ZENRIRIXNative] {config.DisplayName} reload staged {draw} {config.AmmoType} "
                                 + $"(reserve currently {reserve}, ejected {spentToEject} back to it); magazine target "
                                 + $"{magazineAfter}/{config.MagazineSize}.");
        }


        private IEnumerator ReloadRoutine(WeaponConfig config, bool wasEmpty, int roundsDrawn, float durationScale)
        {
            // Cleared so the new reload stays interruptible until its last commit.
            _reloadCommitsDone = false;
            float animationSpeed = LguFirearmMath.ReloadPlaybackSpeed(durationScale);
            // The third-person animation returns the speed the prop and rocket seat timing follow.
            float attitudeSpeed = WeaponThirdPersonAnimation.OnNativeReloadStarted(
                this, playerHeldBy, wasEmpty, roundsDrawn, animationSpeed);
            SetBodyBool("ReloadShotgun", true);
            WeaponFirstPersonAnimation.OnWeaponReloadStarted(this, playerHeldBy, wasEmpty, roundsDrawn, animationSpeed);
            _propAnimation?.PlayReload(wasEmpty, roundsDrawn, attitudeSpeed);
            _rocketReloadStartedAt = Time.time;
            _rocketReloadSpeed = attitudeSpeed;

            // Staged audio runs in its own coroutine only if the config is staged and the staged
            // clips exist; otherwise one tactical or empty clip plays now.
            if (config.HasStagedReload && HasStagedReloadAudio)
                _reloadAudioRoutine = StartCoroutine(PlayStagedReloadAudio(config, wasEmpty, roundsDrawn, durationScale));
            else
            {
                AudioClip clip = PickReloadClip(wasEmpty, out bool reloadAuthored);
                PlayLocalClip(clip, ClipVolume(reloadAuthored));
            }

            // Staged timeline with ScaleReloadBeat leaving values unchanged: start 0.5, per round
            // 0.4, end 0.6 and three rounds commit at 0.5, 0.9 and 1.3, lock interruption at 1.7
            // and finish at 2.3 seconds.
            if (config.HasStagedReload)
            {
                float origin = Time.time;
                float beat = LguFirearmMath.ScaleReloadBeat(Mathf.Max(0f, config.ReloadStartSeconds), durationScale);
                while (ReloadElapsed(origin, durationScale) < beat)
                    yield return null;
                // An empty staged reload waits one middle beat, the empty duration minus start and
                // end, then commits every round at once.
                if (wasEmpty && config.HasStagedEmptyReload)
                {
                    beat += LguFirearmMath.ScaleReloadBeat(Mathf.Max(0f, config.ReloadEmptySeconds - config.ReloadStartSeconds - config.ReloadEndSeconds), durationScale);
                    while (ReloadElapsed(origin, durationScale) < beat)
                        yield return null;
                    CommitReloadRounds(config, roundsDrawn);
                }
                else
                {
                    float perRound = LguFirearmMath.ScaleReloadBeat(Mathf.Max(0f, config.ReloadPerRoundSeconds), durationScale);
                    for (int i = 0; i < roundsDrawn; i++)
                    {
                        // Each round commits at the start of its beat, so the magazine rises
                        // before that beat's wait.
                        int committedByThisInsert = CommitReloadRounds(config, 1);
                        // Zero means the magazine is full or the reserve ran dry: inserts stop
                        // early, and a running staged sound is cut and closed with the end cue.
                        if (committedByThisInsert <= 0)
                        {
                            if (_reloadAudioRoutine != null)
                            {
                                StopCoroutine(_reloadAudioRoutine);
                                _reloadAudioRoutine = null;
                                // Close the cut-short reload with the end cue.
                                PlayLocalClip(ReloadStageEndClip, StageClipVolume(ReloadStageEndClip));
                            }
                            break;
                        }
                        beat += perRound;
                        while (ReloadElapsed(origin, durationScale) < beat)
                            yield return null;
                    }
                }
                _reloadCommitsDone = true;
                beat += LguFirearmMath.ScaleReloadBeat(Mathf.Max(0f, config.ReloadEndSeconds), durationScale);
                while (ReloadElapsed(origin, durationScale) < beat)
                    yield return null;
            }
            else
            {
                // Unstaged reloads wait out the whole duration, then commit all rounds at once.
                yield return new WaitForSeconds(Mathf.Max(0.1f,
                    LguFirearmMath.ScaleReloadBeat(config.ResolveReloadDuration(wasEmpty, roundsDrawn), durationScale)));
                CommitReloadRounds(config, roundsDrawn);
            }

            IsReloading = false;
            _rocketReloadStartedAt = -1f;
            _reloadRoutine = null;
            _reloadEjectedRounds = 0;
            SetBodyBool("ReloadShotgun", false);
            // The plain finish clip plays only when no authored reload clips exist.
            if (!HasAuthoredReloadAudio)
                PlayLocalClip(ReloadFinishClip);
            _propAnimation?.PlayRest();
            RestoreReloadPlaybackSpeed();
            // The end announcement carries the real magazine, then the snapshot follows.
            CyviMexNet.PublishReload(NetworkObjectId, false, Magazine, _reloadDurationScale, 0, false);
            _reloadDurationScale = 1f;
            PublishState();                 // completion snapshot corrects every peer that missed a start relay
            MelvoDex.HUD.AmmoCounterHud.RequestImmediateRefresh();
        }

        private int CommitReloadRounds(WeaponConfig config, int requested)
        {
            // Returns how many rounds were actually added; zero for a missing config or a
            // non-positive request.
            if (config == null || requested <= 0)
                return 0;
            // Limited to the free room: requesting 3 with 5 of 6 loaded allows 1.
            int space = Mathf.Min(requested, Mathf.Max(0, config.MagazineSize - Magazine));
            space = WeaponReloadGate.CommitCount(config.CanReload, space);
            if (space <= 0)
                return 0;
            // When the full count cannot be taken, it retries with only what the reserve holds.
            if (!AmmoReserve.TryConsume(config.AmmoType, space))
            {
                space = Mathf.Min(space, AmmoReserve.Get(config.AmmoType));
                if (space <= 0 || !AmmoReserve.TryConsume(config.AmmoType, space))
                    return 0;
            }
            Magazine += space;
            _reloadCommittedRounds += space;
            // Each commit is published so peers and the HUD see rounds appear one by one.
            PublishState();
            MelvoDex.HUD.AmmoCounterHud.RequestImmediateRefresh();
            return space;
        }

        private void StopReload()
        {
            // Resets commit bookkeeping even when no reload was running.
            _reloadCommitsDone = false;
            _reloadEjectedRounds = 0;
            bool hadRoutine = _reloadRoutine != null;
            if (hadRoutine)
            {
                StopCoroutine(_reloadRoutine);
                _reloadRoutine = null;
            }
            if (_reloadAudioRoutine != null)
            {
                StopCoroutine(_reloadAudioRoutine);
                _reloadAudioRoutine = null;
            }
            bool wasReloading = hadRoutine || IsReloading;
            if (wasReloading)
            {
                IsReloading = false;
                // Falls back to the last equipping player so the body flag is cleared after a drop
                // too.
                PlayerControllerB bodyShooter = playerHeldBy ?? _previousPlayerHeldBy;
                SetBodyBool("ReloadShotgun", false, bodyShooter);
                _propAnimation?.PlayRest();
                RestoreReloadPlaybackSpeed();
            }

            // Only the owner announces the stop, so peers end their mirrored reload.
            if (wasReloading && IsOwner)
            {
                CyviMexNet.PublishReload(NetworkObjectId, false, Magazine, _reloadDurationScale, 0, false);
                PublishState();
                MelvoDex.HUD.AmmoCounterHud.RequestImmediateRefresh();
            }
            _reloadDurationScale = 1f;
            _rocketReloadStartedAt = -1f;
        }

        internal void OnRemoteReload(bool starting, int magazineAfter, float durationScale, int roundsDrawn, bool wasEmpty)
        {
            // The owner ignores relays, including its own, since it runs the reload itself.
            if (IsOwner)
                return;
            if (IsMeleeSwingWeapon)
                return;
            if (IsExtinguisherWeapon)
                return;
            // Any running staged audio is stopped first, so a start or end relay never overlaps
            // the previous sequence.
            IsReloading = starting;
            bool reloadAudioWasActive = _reloadAudioRoutine != null;
            if (reloadAudioWasActive)
            {
                StopCoroutine(_reloadAudioRoutine);
                _reloadAudioRoutine = null;
            }

            if (starting)
            {
                SetBodyBool("ReloadShotgun", true);
                WeaponConfig config = Config;
                if (roundsDrawn <= 0)
                    roundsDrawn = Mathf.Max(1, magazineAfter - Magazine);
                if (wasEmpty && config != null && config.ReloadEjectsUnspent)
                    Magazine = 0;
                _reloadDurationScale = durationScale;
                float animationSpeed = LguFirearmMath.ReloadPlaybackSpeed(durationScale);
                float attitudeSpeed = WeaponThirdPersonAnimation.OnNativeReloadStarted(
                    this, playerHeldBy, wasEmpty, roundsDrawn, animationSpeed);
                _propAnimation?.PlayReload(wasEmpty, roundsDrawn, attitudeSpeed);
                _rocketReloadStartedAt = Time.time;
                _rocketReloadSpeed = attitudeSpeed;
                if (config != null && config.HasStagedReload && HasStagedReloadAudio)
                    _reloadAudioRoutine = StartCoroutine(PlayStagedReloadAudio(config, wasEmpty, roundsDrawn, durationScale));
                else
                {
                    AudioClip clip = PickReloadClip(wasEmpty, out bool reloadAuthored);
                    PlayLocalClip(clip, ClipVolume(reloadAuthored));
                }
            }
            else
            {
                WeaponConfig config = Config;
                // WeaponReloadGate decides whether to take the owner's final count over the local
                // one.
                Magazine = config != null
                    ? WeaponReloadGate.AcceptIncomingMagazine(config.CanReload, Magazine, magazineAfter)
                    : magazineAfter;
                SetBodyBool("ReloadShotgun", false);
                // If staged audio was cut before its rack cue, the end cue plays now; otherwise
                // the finish clip plays only without authored reload audio.
                if (reloadAudioWasActive && !_reloadCueRackPlayed && ReloadStageEndClip != null)
                    PlayLocalClip(ReloadStageEndClip, StageClipVolume(ReloadStageEndClip));
                else if (!HasAuthoredReloadAudio)
                    PlayLocalClip(ReloadFinishClip);
                _propAnimation?.PlayRest();
                RestoreReloadPlaybackSpeed();
                _reloadDurationScale = 1f;
                _rocketReloadStartedAt = -1f;
            }
        }

        private void RestoreReloadPlaybackSpeed()
        {
            // Undoes the reload playback speed on both the first and third person animations.
            WeaponFirstPersonAnimation.OnWeaponReloadEnded(this);
            WeaponThirdPersonAnimation.OnNativeReloadEnded(this);
        }

        // ---------------------------------------------------------------- holder body animators

        private void SetBodyTrigger(string parameter, PlayerControllerB holder = null)
        {
            PlayerControllerB p = holder ?? playerHeldBy;
            // Skipped when the animation API owns the body, so vanilla triggers do not fight it.
            if (p == null || IsBodyOwnedByAnimationApi(p)) return;
            p.playerBodyAnimator?.SetTrigger(parameter);
        }

        private void SetBodyBool(string parameter, bool value, PlayerControllerB holder = null)
        {
            PlayerControllerB p = holder ?? playerHeldBy;
            if (p == null)
                return;
            // Only setting a flag is suppressed; clearing always goes through so a reload flag is
            // never left on.
            if (value && IsBodyOwnedByAnimationApi(p))
                return;
            p.playerBodyAnimator?.SetBool(parameter, value);
        }

        /// <summary>
        /// False when body-trigger suppression is switched off; otherwise whether the animation API owns
        /// this player's body.
        /// </summary>
        private static bool IsBodyOwnedByAnimationApi(PlayerControllerB player)
        {
            // An absent config entry leaves suppression on, so the API decides.
            if (Plugin.WeaponsNativeSuppressVanillaBodyTriggers != null
                && !Plugin.WeaponsNativeSuppressVanillaBodyTriggers.Value)
                return false;
            return WeaponFirstPersonAnimation.ApiOwnsPlayerBody(player);
        }

        // ---------------------------------------------------------------- initializers

        /// <summary>
        /// Seeds this instance's magazine and safety from an external grant; once set,
        /// <see cref="Start"/> no longer applies the catalog defaults. The server republishes the state.
        /// </summary>
        internal void InitializeExternally(int magazine, bool safetyOn)
        {
            // Marks the instance so Start keeps this magazine and safety instead of the catalog
            // defaults.
            _externallyInitialized = true;
            WeaponConfig config = Config;
            // Clamped to the magazine size: 9 with a size of 6 gives 6; without a config only
            // negatives are clamped.
            Magazine = config != null
                ? Mathf.Clamp(magazine, 0, Mathf.Max(0, config.MagazineSize))
                : Mathf.Max(0, magazine);
            SafetyOn = safetyOn;
            // Before spawn nothing is published; OnNetworkSpawn then publishes the server's state.
            if (IsSpawned && IsServer)
                PublishState(authoritative: true);
        }

        // ---------------------------------------------------------------- magazine/safety authority

        private void PublishState(bool authoritative = false)
        {
            // Unspawned objects publish nothing.
            if (!IsSpawned)
                return;
            CyviMexNet.PublishState(NetworkObjectId, Magazine, SafetyOn, IsReloading, authoritative);
        }

        /// <summary>
        /// Publishes an authoritative state snapshot, server only.
        /// </summary>
        internal void PublishAuthoritativeStateFromServer()
        {
            if (IsServer)
                PublishState(authoritative: true);
        }

        /// <summary>
        /// On a non-host owner of a weapon that ejects unspent rounds, holds off reloads for a short
        /// while after a grab.
        /// </summary>
        internal void OnOwnerGrabbed()
        {
            // Only a non-host owner needs the window, since the server's own state is already
            // authoritative.
            if (!IsOwner || IsServer)
                return;
            WeaponConfig config = Config;
            if (config == null || !config.ReloadEjectsUnspent)
                return;
            // Real time, so it does not depend on timeScale.
            _grabCorrectionDeadline = UnityEngine.Time.realtimeSinceStartup + GrabCorrectionWaitSeconds;
        }

        /// <summary>
        /// Applies a state snapshot. The owner ignores non-authoritative snapshots; during its own reload
        /// it rebases the snapshot's magazine on the rounds it has already committed.
        /// </summary>
        internal void OnRemoteState(int magazine, bool safetyOn, bool reloading, bool authoritative)
        {
            // Owners take only authoritative snapshots, so their own echoes cannot undo local
            // changes.
            if (IsOwner && !authoritative)
                return;
            if (authoritative)
                _grabCorrectionDeadline = 0f;
            if (IsOwner && ReloadInFlight)
            {
                WeaponConfig ownerConfig = Config;
                if (ownerConfig != null && ownerConfig.ReloadEjectsUnspent)
                    RebaseDumpReload(ownerConfig, magazine);
                else
                {
                    // A snapshot from before the commits is rebased: snapshot 2 plus 3 committed
                    // gives 5, clamped to the magazine size.
                    int ownerFloor = magazine + _reloadCommittedRounds;
                    Magazine = ownerConfig != null
                        ? Mathf.Clamp(ownerFloor, 0, Mathf.Max(0, ownerConfig.MagazineSize))
                        : Mathf.Max(0, ownerFloor);
                }
            }
            else
                Magazine = magazine;
            SafetyOn = safetyOn;
            // The owner keeps its own reload flag against authoritative snapshots.
            if (!IsOwner || !authoritative)
            {
                IsReloading = reloading;
                if (!reloading)
                    _rocketReloadStartedAt = -1f;
            }
            // The HUD refreshes only for authoritative snapshots.
            if (authoritative)
                MelvoDex.HUD.AmmoCounterHud.RequestImmediateRefresh();
        }

        private void RebaseDumpReload(WeaponConfig config, int preReloadMagazine)
        {
            // Treats the snapshot's magazine as the server's count before the reload and corrects
            // the reserve for the difference from what was ejected locally.
            int magazineSize = Mathf.Max(0, config.MagazineSize);
            int ownerBase = Mathf.Clamp(preReloadMagazine, 0, magazineSize);
            int adjustedCommitted = _reloadCommittedRounds;
            int reserveDelta = ownerBase - _reloadEjectedRounds;
            // Example: the server says 3 but 1 was ejected, so 2 more go back to the reserve.
            if (reserveDelta > 0)
                AmmoReserve.ReturnUnspent(config.AmmoType, reserveDelta);
            else if (reserveDelta < 0)
            {
                // Example: the server says 0 but 2 were ejected, so 2 are taken back; with a
                // reserve of 1, one is taken and committed rounds drop by one.
                int needed = -reserveDelta;
                int available = Mathf.Min(needed, AmmoReserve.Get(config.AmmoType));
                if (available > 0 && AmmoReserve.TryConsume(config.AmmoType, available))
                    needed -= available;
                adjustedCommitted = Mathf.Max(0, adjustedCommitted - needed);
            }
            bool reducedCommitted = adjustedCommitted < _reloadCommittedRounds;
            _reloadEjectedRounds = ownerBase;
            _reloadCommittedRounds = Mathf.Min(adjustedCommitted, magazineSize);
            // After an eject the magazine holds only committed rounds.
            Magazine = _reloadCommittedRounds;
            // A reduced commit is published so peers drop the rounds that had no reserve behind
            // them.
            if (reducedCommitted)
                PublishState();
        }

        /// <summary>
        /// Only the magazine is saved; safety is restored on by LoadItemSaveData.
        /// </summary>
        public override int GetItemDataToSave() => Magazine;

        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            // Marks the load so Start does not refill the magazine.
            _loadedFromSave = true;
            WeaponConfig config = Config;
            // Without a config the clamp only removes negatives.
            int magazineSize = config != null ? config.MagazineSize : saveData;
            Magazine = Mathf.Clamp(saveData, 0, Mathf.Max(0, magazineSize));
            SafetyOn = true;
        }

        // ---------------------------------------------------------------- audio

        internal void PlayDryFireClick()
        {
            // Dry click on the local audio path, callable by other code.
            PlayLocalClip(DryFireClip);
        }

        /// <summary>Plays a one-shot locally: on the held emitter while held, otherwise on the weapon's own
        /// AudioSource.</summary>
        private void PlayLocalClip(AudioClip clip, float volume = 1f)
        {
            // A null clip is ignored everywhere that plays through here.
            if (clip == null)
                return;
            if (isHeld && !isPocketed && playerHeldBy != null)
            {
                EnsureHeldFoley().Play(clip, volume);
                return;
            }
            if (_audio == null)
                _audio = GetComponent<AudioSource>();
            _audio?.PlayOneShot(clip, volume);
        }

        /// <summary>Creates the held emitter on first use.</summary>
        private HeldFoleyEmitter EnsureHeldFoley()
        {
            // Created once as a child of the weapon and bound to it.
            if (_heldFoley == null)
            {
                GameObject go = new GameObject("ZENRIRIX_HeldFoley");
                go.transform.SetParent(transform, false);
                _heldFoley = go.AddComponent<HeldFoleyEmitter>();
                _heldFoley.Bind(this);
            }
            return _heldFoley;
        }

        /// <summary>
        /// The shot clip: the external record's pick when it has one, otherwise the next non-null entry of
        /// <see cref="FireClips"/> (randomized when configured), falling back to <see cref="FireClip"/>.
        /// </summary>
        private AudioClip PickFireClip(out bool authored)
        {
            // authored stays false only for the FireClip fallback, so the authored gain never
            // applies to it.
            authored = false;
            ExternalWeapon routed = External;
            if (routed != null && routed.PickShotClip != null)
            {
                authored = ApplyAuthoredGainToFireClips;
                return routed.PickShotClip(this);
            }
            if (FireClips == null || FireClips.Length == 0)
                return FireClip;
            WeaponConfig config = Config;
            // Randomized picks jump to a random start, then use the same skip over nulls.
            if (config != null && config.RandomizeFireClips)
                _fireClipCursor = UnityEngine.Random.Range(0, FireClips.Length);
            for (int i = 0; i < FireClips.Length; i++)
            {
                // Example: clips A, null, B with cursor 1 try the null, move to 2, return B and
                // leave the cursor at 0.
                AudioClip clip = FireClips[_fireClipCursor % FireClips.Length];
                _fireClipCursor = (_fireClipCursor + 1) % FireClips.Length;
                if (clip != null)
                {
                    authored = ApplyAuthoredGainToFireClips;
                    return clip;
                }
            }
            return FireClip;
        }

        /// <summary>The gain applied to authored clips.</summary>
        private const float AuthoredClipGain = 1.6f;

        /// <summary>
        /// Authored clips play at 1.6, others at 1.
        /// </summary>
        private static float ClipVolume(bool authored) => authored ? AuthoredClipGain : 1f;

        /// <summary>
        /// A null clip gets volume 1, though PlayLocalClip ignores it anyway.
        /// </summary>
        private float StageClipVolume(AudioClip clip) => ClipVolume(clip != null && ApplyAuthoredGainToReloadClips);

        /// <summary>
        /// Any one staged clip is enough to run the staged audio routine.
        /// </summary>
        private bool HasStagedReloadAudio =>
            ReloadStageStartClip != null || ReloadStageLoopClip != null || ReloadStageEndClip != null
            || ReloadSpinClip != null || ReloadEjectClip != null;

        /// <summary>
        /// True when any tactical, empty or staged clip is set; the plain finish clip plays only
        /// when this is false.
        /// </summary>
        private bool HasAuthoredReloadAudio =>
            ReloadTacClip != null || ReloadEmptyClip != null || HasStagedReloadAudio;

        private IEnumerator PlayStagedReloadAudio(WeaponConfig config, bool wasEmpty, int roundsDrawn, float durationScale)
        {
            // Follows the same beat layout as ReloadRoutine, so the cues land on its commits.
            float origin = Time.time;
            float beat = LguFirearmMath.ScaleReloadBeat(Mathf.Max(0f, config.ReloadStartSeconds), durationScale);
            // Reset at the start so OnRemoteReload can tell whether the rack cue played before
            // audio was cut.
            _reloadCueRackPlayed = false;
            // The start cue delay is clamped into the start beat.
            float startCueDelay = Mathf.Clamp(LguFirearmMath.ScaleReloadBeat(config.ReloadStartCueDelaySeconds, durationScale), 0f, beat);
            while (ReloadElapsed(origin, durationScale) < startCueDelay)
                yield return null;
            PlayLocalClip(ReloadStageStartClip, StageClipVolume(ReloadStageStartClip));
            if (config.ReloadEjectCueSeconds > 0f)
            {
                float ejectCue = LguFirearmMath.ScaleReloadBeat(config.ReloadEjectCueSeconds, durationScale);
                // The loop offset is multiplied by the scale directly, not passed through
                // ScaleReloadBeat.
                float firstInsert = Mathf.Max(0f, beat + config.ReloadLoopCueOffsetSeconds * durationScale);
                // The eject cue plays only from empty and only if it would come before the first
                // insert cue.
                if (wasEmpty && ReloadEjectClip != null && ejectCue < firstInsert)
                {
                    while (ReloadElapsed(origin, durationScale) < ejectCue)
                        yield return null;
                    PlayLocalClip(ReloadEjectClip, StageClipVolume(ReloadEjectClip));
                }
            }

            bool emptyStage = wasEmpty && config.HasStagedEmptyReload;
            // An empty staged reload has one insert cue; otherwise one per round, with at least
            // one.
            int inserts = emptyStage ? 1 : Mathf.Max(1, roundsDrawn);
            float middleDuration = LguFirearmMath.ScaleReloadBeat(emptyStage
                ? Mathf.Max(0f, config.ReloadEmptySeconds - config.ReloadStartSeconds - config.ReloadEndSeconds)
                : Mathf.Max(0f, config.ReloadPerRoundSeconds), durationScale);
            for (int i = 0; i < inserts; i++)
            {
                float cue = Mathf.Max(0f, beat + config.ReloadLoopCueOffsetSeconds * durationScale);
                while (ReloadElapsed(origin, durationScale) < cue)
                    yield return null;
                PlayLocalClip(ReloadStageLoopClip, StageClipVolume(ReloadStageLoopClip));
                beat += middleDuration;
            }

            float endPhase = LguFirearmMath.ScaleReloadBeat(Mathf.Max(0f, config.ReloadEndSeconds), durationScale);
            // The end cue is clamped into the end phase, then the rack flag is set.
            float endCueDelay = Mathf.Clamp(LguFirearmMath.ScaleReloadBeat(config.ReloadEndCueDelaySeconds, durationScale), 0f, endPhase);
            while (ReloadElapsed(origin, durationScale) < beat + endCueDelay)
                yield return null;
            PlayLocalClip(ReloadStageEndClip, StageClipVolume(ReloadStageEndClip));
            _reloadCueRackPlayed = true;
            beat += endPhase;
            if (ConfigId == "revolver")
            {
                // The revolver spins only after a complete reload from empty of a six-round magazine.
                float spinCue = LguFirearmMath.ScaleReloadBeat(config.ReloadSpinCueSeconds, durationScale);
                // The spin needs a reload from empty of exactly six rounds into a six-round
                // magazine, with a spin cue that falls before the reload ends.
                if (wasEmpty && roundsDrawn == 6 && config.MagazineSize == 6 && ReloadSpinClip != null
                    && config.ReloadSpinCueSeconds > 0f && spinCue < beat)
                {
                    while (ReloadElapsed(origin, durationScale) < spinCue)
                        yield return null;
                    PlayLocalClip(ReloadSpinClip, StageClipVolume(ReloadSpinClip));
                }
            }
            // Waits out the full timeline before clearing its own handle.
            while (ReloadElapsed(origin, durationScale) < beat)
                yield return null;

            // Cleared so HasStagedReloadAudio paths and relays see no staged audio running.
            _reloadAudioRoutine = null;
        }

        /// <summary>The reload cue clock: the prop's reload clip time when available (never lagging the wall
        /// clock by more than <see cref="MaxPropClockLagSeconds"/>), otherwise the wall clock.
        /// </summary>
        private float ReloadElapsed(float origin, float durationScale)
        {
            // Example: 1.0 second of wall time with the prop clip at 0.6 gives max(0.6, 0.75) =
            // 0.75.
            float cueClock = Time.time - origin;
            if (_propAnimation != null
                && _propAnimation.TryGetReloadClipSeconds(LguFirearmMath.ReloadPlaybackSpeed(durationScale), out float clipSeconds))
                return Mathf.Max(LguFirearmMath.ScaleReloadBeat(clipSeconds, durationScale), cueClock - MaxPropClockLagSeconds);
            return cueClock;
        }

        private AudioClip PickReloadClip(bool wasEmpty, out bool authored)
        {
            // Empty and tactical clips count as authored; the start clip fallback does not.
            AudioClip clip = wasEmpty ? ReloadEmptyClip : ReloadTacClip;
            authored = clip != null;
            return authored ? clip : ReloadStartClip;
        }

        /// <summary>A spatial emitter that follows the held weapon's first-person bore (or its world host).</summary>
        [DefaultExecutionOrder(10001)]
        private sealed class HeldFoleyEmitter : MonoBehaviour
        {
            /// <summary>
            /// An execution order of 10001 runs LateUpdate after scripts with a lower order, so it
            /// reads the bore after they moved it.
            /// </summary>
            private CyviMexBase _weapon;
            private WeaponLandmarks _landmarks;
            private Transform _worldHost;
            private Transform _emitter;
            private AudioSource _source;
            /// <summary>
            /// Time until which LateUpdate keeps following after a pooled voice started.
            /// </summary>
            private float _followUntil;

            internal void Bind(CyviMexBase weapon)
            {
                _weapon = weapon;
                _landmarks = weapon.Landmarks;
                // The world host is the fallback when no first-person bore is found.
                _worldHost = WeaponLandmarkResolver.HostFor(weapon.gameObject, _landmarks);
                _emitter = transform;
                _source = gameObject.AddComponent<AudioSource>();
                _source.playOnAwake = false;
                _source.dopplerLevel = 0f;
                _source.spatialBlend = 1f;
                _source.rolloffMode = AudioRolloffMode.Linear;
                // Fully spatial with linear rolloff between these distances and no doppler.
                _source.minDistance = 5.9f;
                _source.maxDistance = 20.52f;
                WeaponSoundRegistry.ApplyFoleyBus(_source);
            }

            internal void Play(AudioClip clip, float volume)
            {
                // The foley bus is applied again before each play.
                WeaponSoundRegistry.ApplyFoleyBus(_source);
                FollowHost();
                _source.PlayOneShot(clip, volume);
            }

            internal AudioSource PrepareVoiceHost(float seconds)
            {
                WeaponSoundRegistry.ApplyFoleyBus(_source);
                FollowHost();
                // Extends the follow window to cover the clip's length, never shortening it.
                _followUntil = Mathf.Max(_followUntil, Time.time + seconds);
                return _source;
            }

            private void LateUpdate()
            {
                // Follows while its own source plays or the follow window is open.
                if (_source != null && _source.isPlaying || Time.time < _followUntil)
                    FollowHost();
            }

            private void FollowHost()
            {
                // Unbound emitters stay where they are.
                if (_weapon == null)
                    return;
                Transform host = _weapon.transform;
                if (_weapon.isHeld && !_weapon.isPocketed && _weapon.playerHeldBy != null)
                {
                    if (WeaponFirstPersonAnimation.TryGetFirstPersonBore(_weapon, _weapon.playerHeldBy, _landmarks,
                            out Vector3 borePosition, out Vector3 boreForward, out Transform bore))
                        host = bore;
                    else if (_worldHost != null)
                        host = _worldHost;
                }
                // Only position is copied; the emitter's rotation is left alone.
                _emitter.position = host.position;
            }
        }
    }
}
