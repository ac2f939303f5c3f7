// Stand-in for the interactions plug-in: animation packs, each player's active interaction played on frame ticks, ended events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GameNetcodeStuff;
using UnityEngine;

namespace ZENRIRIXInteractions.InteractionAnimationApi
{
    public static class LCInteractionAnimationAPI
    {
        internal const float ExitFadeSeconds = 0.25f;

        private sealed class Clip
        {
            public string PackId;
            public string AssetRootPath;
            public InteractionAnimationPresentationKind Kind;
            public float DurationSeconds;
        }

        private sealed class Session
        {
            public InteractionAnimationHandle Handle;
            public PlayerControllerB Player;
            public Clip Clip;
            public float Elapsed;
            public float Speed = 1f;
            public float ExitElapsed = -1f;
            public readonly Dictionary<string, bool> Bools = new Dictionary<string, bool>(StringComparer.Ordinal);
            public readonly Dictionary<string, float> Floats = new Dictionary<string, float>(StringComparer.Ordinal);
            public readonly List<string> Triggers = new List<string>();
        }

        private static readonly HashSet<string> Packs = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<(string Pack, string Interaction), Clip> Clips = new Dictionary<(string, string), Clip>();
        private static readonly List<Session> Active = new List<Session>();
        private static long _nextId;
        private static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Interactions");

        static LCInteractionAnimationAPI()
        {
            EngineHost.FrameEnded += () => Tick(Time.deltaTime);
        }

        public static event EventHandler<InteractionAnimationEndedEventArgs> InteractionEnded;

        public static bool TryRegisterInteractionPack(InteractionAnimationPackDefinition definition, out string error)
        {
            error = null;
            if (definition == null || string.IsNullOrWhiteSpace(definition.PackId))
            {
                error = "missing_pack_id";
                return false;
            }
            if (Packs.Contains(definition.PackId))
            {
                error = "pack_already_registered";
                return false;
            }
            if (definition.Interactions == null || definition.Interactions.Length == 0)
            {
                error = "no_interactions";
                return false;
            }
            var parsed = new List<(string, Clip)>();
            foreach (var interaction in definition.Interactions)
            {
                if (interaction == null || string.IsNullOrWhiteSpace(interaction.InteractionId))
                {
                    error = "missing_interaction_id";
                    return false;
                }
                if (!TryReadDuration(interaction.ManifestJson, out float duration, out error))
                {
                    error += " (" + interaction.InteractionId + ")";
                    return false;
                }
                parsed.Add((interaction.InteractionId, new Clip
                {
                    PackId = definition.PackId,
                    AssetRootPath = definition.AssetRootPath,
                    Kind = interaction.PresentationKind,
                    DurationSeconds = duration
                }));
            }
            Packs.Add(definition.PackId);
            foreach (var (interactionId, clip) in parsed)
            {
                Clips[(definition.PackId, interactionId)] = clip;
            }
            return true;
        }

        public static bool TryPreloadInteractionAssets(string packId, string interactionId, out string error)
        {
            if (!TryFindClip(packId, interactionId, out var clip, out error))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(clip.AssetRootPath) && !Directory.Exists(clip.AssetRootPath))
            {
                error = "asset_root_missing: " + clip.AssetRootPath;
                return false;
            }
            return true;
        }

        public static bool TryStartInteraction(InteractionAnimationRequest request, out InteractionAnimationHandle handle, out string error)
        {
            handle = InteractionAnimationHandle.Empty;
            if (request == null || request.Player == null)
            {
                error = "no_player";
                return false;
            }
            if (!TryFindClip(request.PackId, request.InteractionId, out var clip, out error))
            {
                return false;
            }
            // A new interaction interrupts the player's running one of the same presentation kind; other kinds run beside it.
            foreach (var running in Active.ToArray())
            {
                if (running.Player == request.Player && running.Clip.Kind == clip.Kind)
                {
                    End(running, InteractionAnimationStopReason.Interrupted);
                }
            }
            var session = new Session
            {
                Handle = new InteractionAnimationHandle(++_nextId),
                Player = request.Player,
                Clip = clip
            };
            Active.Add(session);
            handle = session.Handle;
            return true;
        }

        public static bool IsInteractionActive(InteractionAnimationHandle handle) => Find(handle) != null;

        public static bool TryGetActiveInteraction(PlayerControllerB player, out InteractionAnimationHandle handle) =>
            TryGetActive(player, null, out handle);

        public static bool TryGetActiveInteraction(PlayerControllerB player, InteractionAnimationPresentationKind presentationKind, out InteractionAnimationHandle handle) =>
            TryGetActive(player, presentationKind, out handle);

        public static bool TrySetInteractionBool(InteractionAnimationHandle handle, string parameterName, bool value)
        {
            var session = Find(handle);
            if (session == null || string.IsNullOrWhiteSpace(parameterName))
            {
                return false;
            }
            session.Bools[parameterName] = value;
            return true;
        }

        public static bool TrySetInteractionFloat(InteractionAnimationHandle handle, string parameterName, float value)
        {
            var session = Find(handle);
            if (session == null || string.IsNullOrWhiteSpace(parameterName) || float.IsNaN(value) || float.IsInfinity(value))
            {
                return false;
            }
            session.Floats[parameterName] = value;
            return true;
        }

        public static bool TryFireInteractionTrigger(InteractionAnimationHandle handle, string triggerName)
        {
            var session = Find(handle);
            if (session == null || session.ExitElapsed >= 0f || string.IsNullOrWhiteSpace(triggerName))
            {
                return false;
            }
            session.Triggers.Add(triggerName);
            return true;
        }

        public static bool TrySetInteractionPlaybackSpeed(InteractionAnimationHandle handle, float speed)
        {
            var session = Find(handle);
            if (session == null || !(speed > 0f) || float.IsInfinity(speed))
            {
                return false;
            }
            session.Speed = speed;
            return true;
        }

        public static bool TryBeginInteractionExit(InteractionAnimationHandle handle, out string error)
        {
            var session = Find(handle);
            if (session == null)
            {
                error = "interaction_not_active";
                return false;
            }
            if (session.ExitElapsed >= 0f)
            {
                error = "exit_already_started";
                return false;
            }
            session.ExitElapsed = 0f;
            error = null;
            return true;
        }

        public static bool TryStopInteraction(InteractionAnimationHandle handle, InteractionAnimationStopReason reason)
        {
            var session = Find(handle);
            if (session == null)
            {
                return false;
            }
            End(session, reason);
            return true;
        }

        // One frame of playback: finished clips, completed exits and sessions of destroyed players end.
        internal static void Tick(float deltaTime)
        {
            foreach (var session in Active.ToArray())
            {
                if (!Active.Contains(session))
                {
                    continue;
                }
                if (session.Player == null)
                {
                    End(session, InteractionAnimationStopReason.Disconnected);
                    continue;
                }
                session.Elapsed += deltaTime * session.Speed;
                if (session.ExitElapsed >= 0f)
                {
                    session.ExitElapsed += deltaTime;
                    if (session.ExitElapsed >= ExitFadeSeconds)
                    {
                        End(session, InteractionAnimationStopReason.Finished);
                    }
                }
                else if (session.Clip.DurationSeconds > 0f && session.Elapsed >= session.Clip.DurationSeconds)
                {
                    End(session, InteractionAnimationStopReason.Finished);
                }
            }
        }

        private static bool TryGetActive(PlayerControllerB player, InteractionAnimationPresentationKind? kind, out InteractionAnimationHandle handle)
        {
            foreach (var session in Active)
            {
                if (player != null && session.Player == player
                    && (kind == null || kind == InteractionAnimationPresentationKind.InPlay || session.Clip.Kind == kind))
                {
                    handle = session.Handle;
                    return true;
                }
            }
            handle = InteractionAnimationHandle.Empty;
            return false;
        }

        private static Session Find(InteractionAnimationHandle handle)
        {
            if (!handle.IsValid)
            {
                return null;
            }
            foreach (var session in Active)
            {
                if (session.Handle.Equals(handle))
                {
                    return session;
                }
            }
            return null;
        }

        private static bool TryFindClip(string packId, string interactionId, out Clip clip, out string error)
        {
            clip = null;
            error = null;
            if (packId == null || !Packs.Contains(packId))
            {
                error = "pack_not_registered";
                return false;
            }
            if (interactionId == null || !Clips.TryGetValue((packId, interactionId), out clip))
            {
                error = "interaction_not_found";
                return false;
            }
            return true;
        }

        private static bool TryReadDuration(string manifestJson, out float duration, out string error)
        {
            duration = 0f;
            error = null;
            if (string.IsNullOrWhiteSpace(manifestJson))
            {
                error = "missing_manifest";
                return false;
            }
            try
            {
                using var document = JsonDocument.Parse(manifestJson);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    error = "invalid_manifest";
                    return false;
                }
                if (document.RootElement.TryGetProperty("durationSeconds", out var value) && value.ValueKind == JsonValueKind.Number)
                {
                    duration = (float)value.GetDouble();
                }
                return true;
            }
            catch (JsonException ex)
            {
                error = "invalid_manifest: " + ex.Message;
                return false;
            }
        }

        private static void End(Session session, InteractionAnimationStopReason reason)
        {
            if (!Active.Remove(session))
            {
                return;
            }
            var handlers = InteractionEnded;
            if (handlers == null)
            {
                return;
            }
            var args = new InteractionAnimationEndedEventArgs(session.Handle, session.Player, reason);
            foreach (EventHandler<InteractionAnimationEndedEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(null, args);
                }
                catch (Exception ex)
                {
                    Log.LogError("InteractionEnded handler threw: " + ex);
                }
            }
        }
    }
}
