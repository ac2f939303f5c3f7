/*
 * Moves ammo from boxes into the local ammo reserve through a host-authoritative request and
 * answer exchange carried on Unity Netcode named messages. A client calls RequestCollect for a box
 * lying in the world or RequestLoad for a box in its hotbar. The id takes the single gate slot,
 * then goes to the host, or straight to the host handler when the caller is the host. The host
 * gathers facts, gets a verdict from AmmoPickupCollectModel, then either despawns the box
 * (collect) or marks it consumed (load), sends the grab sound to the other clients and answers
 * with the id, a verdict byte and a config id. The answer frees the gate and, when accepted, banks
 * rounds. TickHolder finishes loads deferred by a grab animation, and TickHost despawns claimed
 * boxes that were let go before their holder removed them.
 */
using System;
using System.Collections.Generic;
using BetterArmory;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXInteractions;

namespace MelvoDex.Weapons
{
    // Host-authority collect and load handshake for ammo boxes, carried over named messages.
    // * Handlers are registered through a latch that arms only on a live messaging manager and
    //   disarms again when registration fails or on Reset.
    // * Send seams are try/catched: a failed client send clears the single in-flight slot.
    internal static class AmmoPickupNet
    {
        /// <summary>
        /// Both sides register and send under these exact names, so the strings must be identical
        /// on host and clients. Requests carry a ulong id. Answers carry a ulong id, a verdict byte
        /// and a string config id. The sound message carries a player object id and a config id.
        /// </summary>
        private const string CollectMessage = "Y4NGZ_Ammo_Collect_v1";
        private const string CollectedMessage = "Y4NGZ_Ammo_Collected_v1";
        private const string SoundMessage = "Y4NGZ_Ammo_Sound_v1";
        private const string LoadMessage = "Y4NGZ_Ammo_Load_v1";
        private const string LoadedMessage = "Y4NGZ_Ammo_Loaded_v1";

        // The in-flight slot is shared by collect and load requests: only one is ever in flight per
        // process, so a second one is refused until its answer comes or the gate lets it go.
        private static readonly AmmoCollectRequestGate Gate = new AmmoCollectRequestGate();
        /// <summary>
        /// Remembers whether the handlers are registered on the current messaging manager;
        /// RegisterHandlers consults it on every call.
        /// </summary>
        private static readonly NamedMessageLatch Latch = new NamedMessageLatch();
        /// <summary>
        /// Host-side list of boxes accepted for loading. Only TryClaimLoad adds to it; TickHost
        /// removes entries once they are despawned or after despawning them, and Reset clears it.
        /// </summary>
        private static readonly List<GrabbableObject> ClaimedBoxes = new List<GrabbableObject>();

        // Log-once latch for the host cleanup tick: write its failure once, not every tick.
        private static bool _tickFailureLogged;

        // Deferred-load state: an accepted load waiting for the local grab animation to finish.
        private static bool _hasDeferredLoad;
        /// <summary>
        /// Meaningful only while _hasDeferredLoad is true. Reset leaves it stale, but every read is
        /// guarded by that flag.
        /// </summary>
        private static ulong _deferredLoadBoxId;
        private static string _deferredLoadConfigId;

        /// Registers the named-message handlers once per live messaging manager.
        internal static void RegisterHandlers()
        {
            // The null checks let this run before networking starts; it then just returns and is
            // tried again by the next RequestCollect or RequestLoad.
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;

            // The shutdown flag is handed to the latch so it can refuse to arm. When TryArm
            // returns false, nothing is registered here.
            if (messaging == null || !Latch.TryArm(messaging, manager.ShutdownInProgress))
            {
                return;
            }

            // An exception part way through disarms the latch, so a later call tries the whole
            // registration again.
            try
            {
                messaging.RegisterNamedMessageHandler(CollectMessage, OnCollectMessage);
                messaging.RegisterNamedMessageHandler(CollectedMessage, OnCollectedMessage);
                messaging.RegisterNamedMessageHandler(SoundMessage, OnSoundMessage);
                messaging.RegisterNamedMessageHandler(LoadMessage, OnLoadMessage);
                messaging.RegisterNamedMessageHandler(LoadedMessage, OnLoadedMessage);
                Plugin.Log?.LogInfo("[Y4NGZAmmo] Ammo collect and load named-message handlers registered.");
            }
            catch (Exception ex)
            {
                Latch.Disarm();
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Ammo collect handler registration failed: {ex.Message}");
            }
        }

        /// Disconnect hygiene: drop the handler latch, the in-flight slot, the deferred load and the
        /// host's claimed boxes so a reconnect starts clean.
        internal static void Reset()
        {
            Latch.Disarm();
            Gate.Clear();
            _hasDeferredLoad = false;
            _deferredLoadConfigId = null;
            ClaimedBoxes.Clear();
        }

        // ---------------------------------------------------------- client -> host

        /// Fire-and-confirm: sends the request and returns immediately. The rounds are banked only on
        /// the host's Accepted reply.
        internal static void RequestCollect(GrabbableObject grabbable)
        {
            // Without a manager, a messaging manager or a grabbable, the call is dropped before
            // the gate is touched.
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
            if (messaging == null || grabbable == null)
            {
                return;
            }

            // The handler latch makes this a cheap no-op once registration has happened.
            RegisterHandlers();

            // The network object id keys both the gate and the host's spawned-objects lookup, so
            // it must name the same object on both ends.
            ulong pickupId = grabbable.NetworkObjectId;
            if (!TryBeginRequest(pickupId))
            {
                return;
            }

            // On the host, HandleCollectOnServer ends in ApplyAnswer through its local-client
            // branch, so the gate is freed before this returns.
            if (manager.IsServer)
            {
                // Host picker: same handler body, no transport.
                HandleCollectOnServer(manager, manager.LocalClientId, pickupId);
                return;
            }

            // On a client, the slot stays busy until OnCollectedMessage runs ApplyAnswer, or until
            // SendRequest's catch completes it.
            SendRequest(messaging, CollectMessage, pickupId);
        }

        /// <summary>
        /// Claims the gate's single slot for this id, stamped with unscaled time so the gate's
        /// timing ignores Time.timeScale.
        /// </summary>
        private static bool TryBeginRequest(ulong pickupId)
        {
            ulong? abandonedPickupId;
            // Any outcome other than Started means the slot is busy with another request and this one
            // is dropped. An abandoned id is an earlier request the gate gave up waiting for.
            if (Gate.TryBegin(pickupId, UnityEngine.Time.unscaledTime, out abandonedPickupId) != AmmoCollectBegin.Started)
            {
                return false;
            }

            if (abandonedPickupId.HasValue)
            {
                // The warning is only informative; the new request still goes ahead in the freed
                // slot.
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] The host never answered the request for pickup {abandonedPickupId.Value}; " +
                                       "a host without this Better Armory version cannot hand out ammo pickups.");
            }

            return true;
        }

        private static void SendRequest(CustomMessagingManager messaging, string message, ulong pickupId)
        {
            // Sized for exactly one ulong, so adding a field means raising the size. The using
            // disposes the Temp allocation on every path, including the catch.
            using var writer = new FastBufferWriter(sizeof(ulong), Unity.Collections.Allocator.Temp);
            try
            {
                writer.WriteValueSafe(pickupId);
                messaging.SendNamedMessage(message, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
            catch (Exception ex)
            {
                // Completing on a failed send frees the slot at once, instead of leaving it
                // pending until the gate gives the request up.
                Gate.Complete(pickupId);
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] {message} request failed to send: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on a client when the host's collect answer arrives. A short or malformed payload
        /// throws inside the read, and that exception is caught and logged here.
        /// </summary>
        private static void OnCollectedMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                ulong pickupId;
                AmmoCollectVerdict verdict;
                string configId;
                if (TryReadAnswer(senderClientId, reader, out pickupId, out verdict, out configId))
                {
                    ApplyAnswer(pickupId, verdict, configId);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Malformed collect answer from {senderClientId}: {ex.Message}");
            }
        }

        /// Shared by the collect and load answers, which are one wire shape under two message
        /// names. Returns false for anything that is not a client reading the host's answer.
        private static bool TryReadAnswer(ulong senderClientId, FastBufferReader reader,
            out ulong pickupId, out AmmoCollectVerdict verdict, out string configId)
        {
            // The outs are assigned first because C# requires them on the false path too; callers
            // ignore them there.
            pickupId = 0ul;
            verdict = AmmoCollectVerdict.PickupMissing;
            configId = string.Empty;

            NetworkManager manager = NetworkManager.Singleton;
            // Only a non-host client accepts an answer, and only from the server's client id;
            // messages from any other sender are ignored. The host gets its own answers through
            // the direct call instead.
            if (manager == null || manager.IsServer || senderClientId != NetworkManager.ServerClientId)
            {
                return false;
            }

            // Reads follow SendAnswer's write order: ulong id, one verdict byte, then the string.
            // The byte is cast back without a range check, so any value other than Accepted is
            // handled as a refusal.
            reader.ReadValueSafe(out pickupId);
            byte verdictByte;
            reader.ReadValueSafe(out verdictByte);
            reader.ReadValueSafe(out configId);
            verdict = (AmmoCollectVerdict)verdictByte;
            return true;
        }

        /// <summary>
        /// Frees the gate before anything else, so a refusal or a failed bank still releases the
        /// slot. It runs on a client after the host's reply, or on the host directly when the host
        /// was the picker.
        /// </summary>
        private static void ApplyAnswer(ulong pickupId, AmmoCollectVerdict verdict, string configId)
        {
            Gate.Complete(pickupId);

            if (verdict != AmmoCollectVerdict.Accepted)
            {
                Plugin.Log?.LogInfo($"[Y4NGZAmmo] Host refused collect of pickup {pickupId}: {verdict}.");
                return;
            }

            // TryClaimAndDespawn tags a vanilla shell with this fixed id, which routes it to the
            // shell reserve before any catalog lookup.
            if (string.Equals(configId, "vanilla_shotgun_shell", StringComparison.Ordinal))
            {
                BankVanillaShell();
                // The grabber hears it; the rest of the room hears the host's copy.
                PlayGrabSound(LocalPlayer(), configId);
                return;
            }

            // The client looks up the config by the id the host sent, so the host decides which
            // grant applies.
            BankBox(AmmoPickupCatalog.ById(configId), "Collected");
            PlayGrabSound(LocalPlayer(), configId);
        }

        // ---------------------------------------------------------- shared - banking

        internal static int GrantFor(AmmoPickupConfig config)
        {
            // The box's RoundsGranted is passed with the upgrade multiplier and a flag from
            // ScalesWithUpgrade, which is based on whether the item is throwable and whether it
            // holds rockets. The scaling itself lives in AmmoPickupCollectModel.
            return AmmoPickupCollectModel.BoxGrant(config.RoundsGranted,
                AmmoPickupCollectModel.ScalesWithUpgrade(config.IsThrowable, config.AmmoType == WeaponAmmoType.Rockets),
                BetterArmory.UpgradesBridge.GetAmmoMultiplier());
        }

        /// Banks the box's grant, capped to what still fits in the reserve.
        private static void BankBox(AmmoPickupConfig config, string action)
        {
            // The cap is taken at banking time, from the reserve's room now, not when the request
            // was sent.
            int grant = AmmoPickupCollectModel.RoundsThatFit(GrantFor(config), AmmoReserve.RoomFor(config.AmmoType));

            int added;
            // By this point the box is already gone on the host (collect) or out of the hotbar
            // (load), so a failed add is only logged.
            if (AmmoReserve.TryAdd(config.AmmoType, grant, out added))
            {
                Plugin.Log?.LogInfo($"[Y4NGZAmmo] {action} {config.DisplayName}: +{added} {config.AmmoType}.");
            }
            else
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] {action} {config.DisplayName} but the {config.AmmoType} reserve filled " +
                                       "while the request was in flight; nothing banked.");
            }
        }

        // ---------------------------------------------------------- vanilla shells

        internal static int VanillaShellGrant()
        {
            // Per-shell rounds come from the content config and go through RoundsToBank with the
            // same upgrade multiplier that boxes use.
            return AmmoPickupCollectModel.RoundsToBank(
                ArmoryContentConfig.RoundsPerVanillaShell,
                BetterArmory.UpgradesBridge.GetAmmoMultiplier());
        }

        /// Banks one vanilla shotgun shell into the shell reserve.
        internal static int BankVanillaShell()
        {
            int added;
            // Unlike BankBox, the grant is not capped to the room first; TryAdd decides, and the
            // count it reports is returned to the caller.
            if (AmmoReserve.TryAdd(WeaponAmmoType.ShotgunShells, VanillaShellGrant(), out added))
            {
                Plugin.Log?.LogInfo($"[Y4NGZAmmo] Banked a vanilla shotgun shell: +{added} {WeaponAmmoType.ShotgunShells}.");
            }
            else
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Collected a vanilla shotgun shell but the {WeaponAmmoType.ShotgunShells} reserve was full; nothing banked.");
            }
            return added;
        }

        /// <summary>
        /// Host-side receiver for collect requests; non-host peers ignore it. The sender id comes
        /// from the transport, not the payload, so a client can only ask on its own behalf.
        /// </summary>
        private static void OnCollectMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                if (manager == null || !manager.IsServer)
                {
                    return;
                }

                ulong pickupId;
                reader.ReadValueSafe(out pickupId);
                HandleCollectOnServer(manager, senderClientId, pickupId);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Malformed collect request from {senderClientId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Shared by remote requests and the host's own: judge and claim, then the sound, then the
        /// answer. The verdict starts as PickupMissing, so an exception during the claim still
        /// yields an answer that frees the requester's gate slot.
        /// </summary>
        private static void HandleCollectOnServer(NetworkManager manager, ulong senderClientId, ulong pickupId)
        {
            AmmoCollectVerdict verdict = AmmoCollectVerdict.PickupMissing;
            string configId = string.Empty;
            PlayerControllerB picker = null;

            try
            {
                verdict = TryClaimAndDespawn(manager, senderClientId, pickupId, out picker, out configId);
            }
            catch (Exception ex)
            {
                // A failed pickup refuses the attempt; the host never crashes.
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Collect of pickup {pickupId} for client {senderClientId} failed safely: {ex}");
            }

            if (verdict == AmmoCollectVerdict.Accepted)
            {
                // The sound goes out only on acceptance. After an exception the picker may be
                // null, and BroadcastGrabSound returns early in that case.
                BroadcastGrabSound(manager, picker, configId, senderClientId);
            }

            // There is no transport from the host to itself, so the host's own answer is applied
            // in place.
            if (senderClientId == manager.LocalClientId)
            {
                ApplyAnswer(pickupId, verdict, configId);
            }
            else
            {
                SendAnswer(manager, CollectedMessage, senderClientId, pickupId, verdict, configId);
            }
        }

        private static AmmoCollectVerdict TryClaimAndDespawn(NetworkManager manager, ulong senderClientId,
            ulong pickupId, out PlayerControllerB picker, out string configId)
        {
            // The picker is resolved from the transport's sender id, among controlled players
            // only.
            picker = FindPlayerByClientId(senderClientId);
            configId = string.Empty;

            NetworkObject networkObject = null;
            GrabbableObject grabbable = null;
            AmmoPickupItem ammo = null;
            // The id is resolved only against spawned objects. An unknown id leaves grabbable and
            // ammo null, so PickupFound is false.
            if (manager.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(pickupId, out networkObject)
                && networkObject != null)
            {
                grabbable = networkObject.GetComponent<GrabbableObject>();
                ammo = networkObject.GetComponent<AmmoPickupItem>();
            }

            // VanillaShellRules decides whether the target counts: a mod ammo box, or a grabbable
            // that matches a vanilla shotgun shell. Anything else is treated as missing.
            bool targetAccepted = grabbable != null && VanillaShellRules.HostAcceptsTarget(ammo != null, VanillaShotgunShells.IsMatchingShell(grabbable));

            // Only a vanilla shell must also be grabbable and not deactivated; mod boxes skip that
            // check. networkObject is non-null whenever grabbable is, so IsSpawned is reached only
            // after that is settled.
            var facts = new AmmoCollectFacts
            {
                PickupFound = targetAccepted && (ammo != null || (grabbable.grabbable && !grabbable.deactivated)) && networkObject.IsSpawned,
                SenderFound = picker != null,
                SenderAlive = picker != null && !picker.isPlayerDead,
                SenderControlled = picker != null && picker.isPlayerControlled,
            };

            // Held and claimed facts are read only for a found pickup. ClaimedOnServer covers
            // heldByPlayerOnServer, which an accepted collect sets below, and a box already
            // claimed for loading through ConsumptionStarted.
            if (facts.PickupFound)
            {
                facts.Held = grabbable.isHeld || grabbable.isPocketed;
                facts.ClaimedOnServer = grabbable.heldByPlayerOnServer || (ammo != null && ammo.ConsumptionStarted);
            }

            if (facts.PickupFound && picker != null)
            {
                // Eye position, not the root transform (which sits at the feet).
                Transform eye = picker.gameplayCamera != null ? picker.gameplayCamera.transform : picker.transform;
                // The eye-to-item distance and the picker's own grab distance go to the judge as a
                // pair.
                facts.Distance = Vector3.Distance(eye.position, grabbable.transform.position);
                facts.GrabDistance = picker.grabDistance;
            }

            // Judge turns the facts into a verdict; only Accepted lets the claim below run.
            AmmoCollectVerdict verdict = AmmoPickupCollectModel.Judge(facts);
            if (verdict != AmmoCollectVerdict.Accepted)
            {
                Plugin.Log?.LogInfo($"[Y4NGZAmmo] Refused collect of pickup {pickupId} for client {senderClientId}: {verdict}" +
                                    (verdict == AmmoCollectVerdict.OutOfReach ? $" ({facts.Distance:0.0} m)." : "."));
                return verdict;
            }

            // These flags mark the object as claimed, so any later request that still finds it
            // reports ClaimedOnServer.
            grabbable.heldByPlayerOnServer = true;
            string name;
            if (ammo != null)
            {
                ammo.ConsumptionStarted = true;
                configId = ammo.ConfigId ?? string.Empty;
                name = ammo.Config.DisplayName;
            }
            else
            {
                // Vanilla shells carry no config id, so this fixed id tells the answer's receiver
                // to bank through BankVanillaShell.
                configId = "vanilla_shotgun_shell";
                name = "vanilla shotgun shell";
            }

            // Despawn(true) removes the object across the network. Clients bank only from the
            // answer that follows, never from the despawn itself.
            networkObject.Despawn(true);
            Plugin.Log?.LogInfo($"[Y4NGZAmmo] Host despawned {name} (pickup {pickupId}) for client {senderClientId}.");
            return AmmoCollectVerdict.Accepted;
        }

        /// Finds the controlled player script whose actual client id matches.
        private static PlayerControllerB FindPlayerByClientId(ulong clientId)
        {
            // Linear scan over all player scripts. Uncontrolled entries are skipped, and null is
            // returned when the round object is absent or no controlled player matches.
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null)
            {
                return null;
            }

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB candidate = players[i];
                if (candidate != null && candidate.isPlayerControlled && candidate.actualClientId == clientId)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static void SendAnswer(NetworkManager manager, string message, ulong clientId,
            ulong pickupId, AmmoCollectVerdict verdict, string configId)
        {
            CustomMessagingManager messaging = manager.CustomMessagingManager;
            if (messaging == null)
            {
                return;
            }

            // A null id becomes empty so the write and its size agree. GetWriteSize on the same
            // string makes the buffer fit the id, the verdict byte and the string exactly.
            configId = configId ?? string.Empty;
            int writeSize = sizeof(ulong) + sizeof(byte) + FastBufferWriter.GetWriteSize(configId);
            using var writer = new FastBufferWriter(writeSize, Unity.Collections.Allocator.Temp);
            try
            {
                writer.WriteValueSafe(pickupId);
                // The verdict travels as a single byte, so AmmoCollectVerdict values must fit in a
                // byte; TryReadAnswer casts it back.
                byte verdictByte = (byte)verdict;
                writer.WriteValueSafe(verdictByte);
                writer.WriteValueSafe(configId);
                // A send failure is only logged. The remote client's slot then stays busy until
                // its gate gives the request up.
                messaging.SendNamedMessage(message, clientId, writer, NetworkDelivery.Reliable);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] {message} answer to client {clientId} failed: {ex.Message}");
            }
        }

        /// Host broadcast of the grab sound: the host plays the picker's copy locally (unless the host
        /// is the picker) and sends it to every other client but the picker.
        private static void BroadcastGrabSound(NetworkManager manager, PlayerControllerB picker, string configId, ulong pickerClientId)
        {
            // With no picker there is no player to play the sound from, so nobody plays it.
            if (picker == null)
            {
                return;
            }

            // The host is never in its own broadcast set, so it plays its copy here.
            if (pickerClientId != manager.LocalClientId)
            {
                // When the host is the picker, its copy comes from ApplyAnswer or FinishLoad
                // instead, so skipping here avoids playing it twice.
                PlayGrabSound(picker, configId);
            }

            CustomMessagingManager messaging = manager.CustomMessagingManager;
            if (messaging == null)
            {
                return;
            }

            configId = configId ?? string.Empty;
            // Each recipient gets its own writer of this size, holding the picker's object id and
            // the config id.
            int writeSize = sizeof(ulong) + FastBufferWriter.GetWriteSize(configId);
            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                // The picker plays its own copy; the host already played here.
                if (clientId == pickerClientId || clientId == manager.LocalClientId)
                {
                    continue;
                }

                using var writer = new FastBufferWriter(writeSize, Unity.Collections.Allocator.Temp);
                try
                {
                    // The player's network object id is sent, not the client id, so receivers can
                    // resolve the player through their spawned-objects table.
                    ulong objectId = picker.NetworkObjectId;
                    writer.WriteValueSafe(objectId);
                    writer.WriteValueSafe(configId);
                    messaging.SendNamedMessage(SoundMessage, clientId, writer, NetworkDelivery.Reliable);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[Y4NGZAmmo] Grab sound to client {clientId} failed: {ex.Message}");
                }
            }
        }

        private static void OnSoundMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                // Only a non-host client accepts this, and only from the server; the host already
                // played its copy in BroadcastGrabSound.
                if (manager == null || manager.IsServer || senderClientId != NetworkManager.ServerClientId || manager.SpawnManager == null)
                {
                    return;
                }

                ulong objectId;
                reader.ReadValueSafe(out objectId);
                string configId;
                reader.ReadValueSafe(out configId);

                NetworkObject networkObject;
                if (!manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out networkObject) || networkObject == null)
                {
                    return;
                }

                PlayerControllerB player = networkObject.GetComponent<PlayerControllerB>();
                // The local-player check is a second guard, beside the host skipping the picker's
                // client id.
                if (player != null && player != LocalPlayer())
                {
                    PlayGrabSound(player, configId);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Malformed grab sound message from {senderClientId}: {ex.Message}");
            }
        }

        private static void PlayGrabSound(PlayerControllerB player, string configId)
        {
            // Keyed lookups: a vanilla shell sounds like the shotgun shells box, everything else by its config id.
            Item item = AmmoPickupRegistry.ItemFor(string.Equals(configId, "vanilla_shotgun_shell", StringComparison.Ordinal)
                ? "shotgun_shells_box"
                : configId);
            AudioClip clip = item != null ? item.grabSFX : null;
            // A missing player, audio source or clip skips the sound without logging, so a config
            // without a grab sound still works.
            if (player == null || player.itemAudio == null || clip == null)
            {
                return;
            }

            player.itemAudio.PlayOneShot(clip, 1.0f);
        }

        /// <summary>
        /// Returns null before the game manager or the local controller exists. Every caller in
        /// this class handles null.
        /// </summary>
        private static PlayerControllerB LocalPlayer()
        {
            GameNetworkManager instance = GameNetworkManager.Instance;
            return instance != null ? instance.localPlayerController : null;
        }

        // ---------------------------------------------------------- load: client -> host

        /// Loads a box held in the player's hotbar. Fire-and-confirm, exactly RequestCollect's contract.
        internal static void RequestLoad(GrabbableObject box)
        {
            // Uses the same single gate slot as RequestCollect, so a pending collect blocks a load
            // and the other way round.
            NetworkManager manager = NetworkManager.Singleton;
            CustomMessagingManager messaging = manager != null ? manager.CustomMessagingManager : null;
            if (messaging == null || box == null)
            {
                return;
            }

            RegisterHandlers();

            ulong boxId = box.NetworkObjectId;
            if (!TryBeginRequest(boxId))
            {
                return;
            }

            if (manager.IsServer)
            {
                // The host's own load is judged and answered synchronously, but it can still be
                // deferred if the host is mid-grab.
                HandleLoadOnServer(manager, manager.LocalClientId, boxId);
                return;
            }

            SendRequest(messaging, LoadMessage, boxId);
        }

        /// <summary>
        /// The client side of the load reply; it passes the same sender and role checks as the
        /// collect answer.
        /// </summary>
        private static void OnLoadedMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                ulong boxId;
                AmmoCollectVerdict verdict;
                string configId;
                if (TryReadAnswer(senderClientId, reader, out boxId, out verdict, out configId))
                {
                    ApplyLoadAnswer(boxId, verdict, configId);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Malformed load answer from {senderClientId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Like ApplyAnswer, it frees the gate first. An accepted load, however, must also take the
        /// box out of the local hotbar before banking.
        /// </summary>
        private static void ApplyLoadAnswer(ulong boxId, AmmoCollectVerdict verdict, string configId)
        {
            Gate.Complete(boxId);

            if (verdict != AmmoCollectVerdict.Accepted)
            {
                Plugin.Log?.LogInfo($"[Y4NGZAmmo] Host refused load of box {boxId}: {verdict}.");
                return;
            }

            PlayerControllerB player = LocalPlayer();

            // The box is not taken out while the grab animation runs. Only one deferred load is
            // kept, so a newer accepted load overwrites an older one.
            if (player != null && player.isGrabbingObjectAnimation)
            {
                // The local player is mid-grab: defer removing and banking the box until the grab finishes.
                if (_hasDeferredLoad)
                {
                    Plugin.Log?.LogWarning($"[Y4NGZAmmo] Accepted load of box {boxId} replaced the load of box {_deferredLoadBoxId} " +
                                           "still waiting for a grab; that box is neither removed nor banked.");
                }

                _hasDeferredLoad = true;
                _deferredLoadBoxId = boxId;
                _deferredLoadConfigId = configId;
                return;
            }

            FinishLoad(boxId, configId);
        }

        // ---------------------------------------------------------- load: deferred until the grab finishes

        /// Finishes a deferred load once the local player's grab animation is over.
        internal static void TickHolder(PlayerControllerB local)
        {
            // local is dereferenced, so callers must pass a non-null player. The deferred state is
            // cleared before FinishLoad, so an exception there is logged once and not retried
            // every tick.
            if (!_hasDeferredLoad || local.isGrabbingObjectAnimation)
            {
                return;
            }

            ulong boxId = _deferredLoadBoxId;
            string configId = _deferredLoadConfigId;
            _hasDeferredLoad = false;
            _deferredLoadConfigId = null;

            try
            {
                FinishLoad(boxId, configId);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Deferred load of box {boxId} failed safely: {ex}");
            }
        }

        /// True while a load of this box is pending at the host or deferred locally.
        internal static bool IsLoadInFlight(GrabbableObject box)
        {
            // A deferred load counts regardless of time. A host-pending load is checked against
            // the gate with the current unscaled time.
            if (box == null)
            {
                return false;
            }

            ulong boxId = box.NetworkObjectId;
            return (_hasDeferredLoad && _deferredLoadBoxId == boxId)
                || Gate.IsPendingFor(boxId, UnityEngine.Time.unscaledTime);
        }

        private static void FinishLoad(ulong boxId, string configId)
        {
            // Banking happens only after the box is out of the hotbar. If removal fails, the
            // rounds are not banked and the box stays in its slot.
            AmmoPickupConfig config = AmmoPickupCatalog.ById(configId);
            if (!RemoveLoadedBox(boxId, config))
            {
                return;
            }

            BankBox(config, "Loaded");
            PlayGrabSound(LocalPlayer(), configId);
        }

        /// Takes the loaded box out of the local player's hotbar. Returns false only when the box is
        /// still in its slot afterwards.
        private static bool RemoveLoadedBox(ulong boxId, AmmoPickupConfig config)
        {
            // The box is resolved through this client's spawned objects, then searched for by
            // reference in the local player's ItemSlots.
            PlayerControllerB player = LocalPlayer();
            NetworkManager manager = NetworkManager.Singleton;

            GrabbableObject box = null;
            NetworkObject networkObject;
            if (manager != null && manager.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(boxId, out networkObject) && networkObject != null)
            {
                box = networkObject.GetComponent<GrabbableObject>();
            }

            // slot is -1 when the box, the player or the slots are missing, as well as when the
            // box is not in the hotbar; each of those cases returns true and banks.
            int slot = box != null && player != null && player.ItemSlots != null ? Array.IndexOf(player.ItemSlots, box) : -1;

            if (slot < 0)
            {
                // The box is not in the player's own hotbar; the host has already consumed it.
                Plugin.Log?.LogInfo($"[Y4NGZAmmo] {config.DisplayName} (box {boxId}) left the hotbar before the host's answer; " +
                                    "banking it, the host removes the box.");
                return true;
            }

            // A box in the selected slot that is also the held object goes through the held-object
            // despawn and has its control tips cleared. Any other slot goes through
            // DestroyItemInSlotAndSync, and that slot's icon is cleared.
            if (slot == player.currentItemSlot && player.currentlyHeldObjectServer == box)
            {
                player.DespawnHeldObject();
                HUDManager hud = HUDManager.Instance;
                if (hud != null)
                {
                    hud.ClearControlTips();
                }
            }
            else
            {
                player.DestroyItemInSlotAndSync(slot);
                VanillaShellConversion.ClearSlotIcon(slot);
            }

            // The slot is read again after removal; if it is still occupied, the caller skips
            // banking.
            if (player.ItemSlots[slot] != null)
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] The loaded {config.DisplayName} in slot {slot} was not removed; nothing banked.");
                return false;
            }

            return true;
        }

        // Host: the load lifecycle - receive, claim, broadcast, answer; plus the host-only cleanup tick.

        private static void OnLoadMessage(ulong senderClientId, FastBufferReader reader)
        {
            // Host-side receiver for load requests, guarded and read the same way as
            // OnCollectMessage.
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                if (manager == null || !manager.IsServer)
                {
                    return;
                }

                ulong boxId;
                reader.ReadValueSafe(out boxId);
                HandleLoadOnServer(manager, senderClientId, boxId);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Malformed load request from {senderClientId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Mirrors HandleCollectOnServer but despawns nothing: the box stays in the holder's
        /// hotbar, marked consumed, for the holder to remove.
        /// </summary>
        private static void HandleLoadOnServer(NetworkManager manager, ulong senderClientId, ulong boxId)
        {
            AmmoCollectVerdict verdict = AmmoCollectVerdict.PickupMissing;
            string configId = string.Empty;
            PlayerControllerB holder = null;

            try
            {
                verdict = TryClaimLoad(manager, senderClientId, boxId, out holder, out configId);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Y4NGZAmmo] Load of box {boxId} for client {senderClientId} failed safely: {ex}");
            }

            if (verdict == AmmoCollectVerdict.Accepted)
            {
                BroadcastGrabSound(manager, holder, configId, senderClientId);
            }

            if (senderClientId == manager.LocalClientId)
            {
                ApplyLoadAnswer(boxId, verdict, configId);
            }
            else
            {
                SendAnswer(manager, LoadedMessage, senderClientId, boxId, verdict, configId);
            }
        }

        private static AmmoCollectVerdict TryClaimLoad(NetworkManager manager, ulong senderClientId,
            ulong boxId, out PlayerControllerB holder, out string configId)
        {
            holder = FindPlayerByClientId(senderClientId);
            configId = string.Empty;

            GrabbableObject box = null;
            AmmoPickupItem ammo = null;
            NetworkObject networkObject;
            // Unlike collect, an unspawned object is filtered out here, so box and ammo stay null
            // for it.
            if (manager.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(boxId, out networkObject) && networkObject != null && networkObject.IsSpawned)
            {
                box = networkObject.GetComponent<GrabbableObject>();
                ammo = networkObject.GetComponent<AmmoPickupItem>();
            }

            // Only mod ammo boxes can be loaded, so a vanilla shell is never PickupFound on this
            // path.
            bool pickupFound = box != null && ammo != null;
            AmmoCollectVerdict verdict = AmmoPickupCollectModel.JudgeLoad(new AmmoLoadFacts
            {
                PickupFound = pickupFound,
                SenderFound = holder != null,
                SenderAlive = holder != null && !holder.isPlayerDead,
                SenderControlled = holder != null && holder.isPlayerControlled,
                Consumed = pickupFound && ammo.ConsumptionStarted,
                // The authoritative twin of the client check: the host's own copy of the slots.
                InSenderSlots = pickupFound && holder != null && holder.ItemSlots != null && Array.IndexOf(holder.ItemSlots, box) >= 0,
            });

            if (verdict != AmmoCollectVerdict.Accepted)
            {
                Plugin.Log?.LogInfo($"[Y4NGZAmmo] Refused load of box {boxId} for client {senderClientId}: {verdict}.");
                return verdict;
            }

            // Double-claim latch: a second load of the same box is refused as already consumed.
            ammo.ConsumptionStarted = true;
            // itemUsedUp and the ClaimedBoxes entry let TickHost despawn the box if the holder
            // lets go of it before removing it.
            box.itemUsedUp = true;
            ClaimedBoxes.Add(box);

            // Only the config id goes back; the holder works out and banks the grant itself, and
            // the host banks nothing for a remote holder.
            configId = ammo.ConfigId ?? string.Empty;
            Plugin.Log?.LogInfo($"[Y4NGZAmmo] Host accepted the load of {ammo.Config.DisplayName} (box {boxId}) for client {senderClientId}.");
            return AmmoCollectVerdict.Accepted;
        }

        /// Host-only cleanup: a claimed box that is no longer held is despawned here; boxes already
        /// gone are dropped from the list.
        internal static void TickHost()
        {
            // An empty list returns before touching the network manager, which keeps the per-tick
            // cost near zero.
            if (ClaimedBoxes.Count == 0)
            {
                return;
            }

            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                // Once this peer is no longer the host, the claims have no use and are dropped
                // together.
                if (manager == null || !manager.IsServer)
                {
                    ClaimedBoxes.Clear();
                    return;
                }

                // The loop runs backwards, so RemoveAt leaves the indices still to be visited
                // unchanged.
                for (int i = ClaimedBoxes.Count - 1; i >= 0; i--)
                {
                    GrabbableObject box = ClaimedBoxes[i];
                    NetworkObject networkObject = box != null ? box.NetworkObject : null;
                    // A destroyed box, or one already despawned (for example after its holder
                    // removed it), just leaves the list.
                    if (networkObject == null || !networkObject.IsSpawned)
                    {
                        ClaimedBoxes.RemoveAt(i);
                        continue;
                    }

                    // Held boxes wait here, because their holder removes them after the load
                    // answer.
                    if (box.isHeld)
                    {
                        continue;
                    }

                    // The id is read before Despawn, and the entry is removed first, so a Despawn
                    // that throws does not leave the box to be retried every tick.
                    ulong boxId = networkObject.NetworkObjectId;
                    ClaimedBoxes.RemoveAt(i);
                    networkObject.Despawn(true);
                    Plugin.Log?.LogInfo($"[Y4NGZAmmo] Host despawned a loaded box (box {boxId}) that was let go before its holder removed it.");
                }
            }
            catch (Exception ex)
            {
                // Log once, carry on.
                if (!_tickFailureLogged)
                {
                    // This flag is cleared neither here nor by Reset, so only the first cleanup
                    // failure in the process is logged.
                    _tickFailureLogged = true;
                    Plugin.Log?.LogWarning($"[Y4NGZAmmo] Loaded-box cleanup failed safely: {ex}");
                }
            }
        }
    }
}
