// Stand-in for the interactions plug-in: the data types of its interaction-animation API.
using System;
using GameNetcodeStuff;

namespace ZENRIRIXInteractions.InteractionAnimationApi
{
    public enum InteractionAnimationPresentationKind
    {
        Live,
        Replica,
        HandItem,
        Presented,
        InPlay
    }

    public enum InteractionAnimationStopReason
    {
        Requested,
        Interrupted,
        Cancelled,
        Finished,
        CompletedNormally,
        Disconnected,
        EndOfGame
    }

    public readonly struct InteractionAnimationHandle : IEquatable<InteractionAnimationHandle>
    {
        public static readonly InteractionAnimationHandle Empty = default;

        internal InteractionAnimationHandle(long id)
        {
            Id = id;
        }

        internal long Id { get; }

        public bool IsValid => Id != 0;

        public bool Equals(InteractionAnimationHandle other) => Id == other.Id;

        public override bool Equals(object obj) => obj is InteractionAnimationHandle other && Equals(other);

        public override int GetHashCode() => Id.GetHashCode();

        public override string ToString() => IsValid ? "interaction#" + Id : "interaction#none";
    }

    public sealed class InteractionAnimationRequest
    {
        public PlayerControllerB Player { get; set; }

        public string PackId { get; set; }

        public string InteractionId { get; set; }
    }

    public sealed class InteractionAnimationDefinition
    {
        public string InteractionId { get; set; }

        public InteractionAnimationPresentationKind PresentationKind { get; set; }

        public string ManifestJson { get; set; }
    }

    public sealed class InteractionAnimationPackDefinition
    {
        public string PackId { get; set; }

        public string Version { get; set; }

        public string AssetRootPath { get; set; }

        public InteractionAnimationDefinition[] Interactions { get; set; }
    }

    public sealed class InteractionAnimationEndedEventArgs : EventArgs
    {
        internal InteractionAnimationEndedEventArgs(InteractionAnimationHandle handle, PlayerControllerB player, InteractionAnimationStopReason stopReason)
        {
            Handle = handle;
            Player = player;
            StopReason = stopReason;
        }

        public InteractionAnimationHandle Handle { get; }

        public PlayerControllerB Player { get; }

        public InteractionAnimationStopReason StopReason { get; }
    }
}
