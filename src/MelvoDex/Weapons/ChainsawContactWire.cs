/*
 * Serializes chainsaw contact events into a little-endian byte payload and reads them back.
 * Alongside that it builds release events, classifies hit targets, and packs bone paths and tints.
 * Write lays out 54 fixed bytes followed by one byte per bone level. TryRead rejects a wrong
 * length, an out-of-range kind, or non-finite points on a non-release event. It then renormalizes
 * the normal, sanitizes the strike direction, and maps an out-of-range surface index to -1 and an
 * unrecognized family to 0. Directions travel as 16-bit signed normalized values, so they lose
 * some precision across the round trip.
 */
using System;

namespace MelvoDex.Weapons;

internal struct ChainsawContactEvent
{
	public ulong WeaponId;
	public ushort Tick;
	public byte HolderId;
	public ChainsawContactKind Kind;
	public ulong TargetId;
	public float PointX, PointY, PointZ;
	public float NormalX, NormalY, NormalZ;
	public float StrikeX, StrikeY, StrikeZ;
	public short SurfaceIndex;
	public byte Family;
	public byte Flags;
	public byte Material;
	public uint TintRgba;
	public byte BoneDepth;
	/// <summary>
	/// BonePathLo holds levels 0–7, one byte each, from the low byte upward. BonePathHi holds
	/// levels 8–15 the same way.
	/// </summary>
	public ulong BonePathLo;
	public ulong BonePathHi;

	internal byte GetBone(int level)
	{
		// The unsigned cast also rejects negative levels, and any out-of-range level reads as 0.
		// Example: level 9 reads BonePathHi shifted right by 8.
		if ((uint)level >= ChainsawContactWire.MaxBoneDepth) return 0;
		return level < 8 ? (byte)(BonePathLo >> (level * 8)) : (byte)(BonePathHi >> ((level - 8) * 8));
	}

	internal void SetBone(int level, byte index)
	{
		if ((uint)level >= ChainsawContactWire.MaxBoneDepth) return;
		// level & 7 picks the byte within its half. Example: level 10 gives shift 16 and mask
		// 0xFF0000, applied to BonePathHi.
		var shift = (level & 7) * 8;
		var mask = 0xFFul << shift;
		if (level < 8)
			BonePathLo = (BonePathLo & ~mask) | ((ulong)index << shift);
		else
			BonePathHi = (BonePathHi & ~mask) | ((ulong)index << shift);
	}
}

// 54-byte payload + one byte per retained bone level (70 worst case).
internal static class ChainsawContactWire
{
	internal const string MessageName = "ZENRIRIX_Chainsaw_ContactEvent_v1";
	internal const int FixedBytes = 54;
	internal const int MaxBoneDepth = 16;
	/// <summary>
	/// 70 bytes, the largest buffer Write can need.
	/// </summary>
	internal const int MaxBytes = FixedBytes + MaxBoneDepth;
	/// <summary>
	/// HolderByte maps client ids of 255 and above to this value.
	/// </summary>
	internal const byte NoHolder = 255;

	internal const byte FlagMark = 1 << 0;
	internal const byte FlagNewContact = 1 << 1;
	internal const byte FlagReleased = 1 << 2;
	/// <summary>
	/// TryRead masks incoming flags with this, so any other bits are dropped.
	/// </summary>
	internal const byte KnownFlags = FlagMark | FlagNewContact | FlagReleased;

	internal static int Write(byte[] buffer, in ChainsawContactEvent e) {
		// BoneDepth is capped at 16. The method returns 0 when the buffer is null or too short,
		// otherwise the number of bytes written.
		var boneDepth = Math.Min((int)e.BoneDepth, MaxBoneDepth);
		var totalBytes = FixedBytes + boneDepth;
		if (buffer == null || buffer.Length < totalBytes) return 0;
		// Offsets: 0 weapon id, 8 tick, 10 holder, 11 kind, 12 target id, 20–31 point floats,
		// 32–43 six snorm direction components, 44 surface, 46 family, 47 flags, 48 material, 49
		// tint, 53 bone depth.
		Put64(buffer, 0, e.WeaponId); Put16(buffer, 8, e.Tick); buffer[10] = e.HolderId; buffer[11] = (byte)e.Kind;
		Put64(buffer, 12, e.TargetId); PutFloat(buffer, 20, e.PointX); PutFloat(buffer, 24, e.PointY); PutFloat(buffer, 28, e.PointZ);
		PutSnorm(buffer, 32, e.NormalX); PutSnorm(buffer, 34, e.NormalY); PutSnorm(buffer, 36, e.NormalZ);
		PutSnorm(buffer, 38, e.StrikeX); PutSnorm(buffer, 40, e.StrikeY); PutSnorm(buffer, 42, e.StrikeZ);
		Put16(buffer, 44, (ushort)e.SurfaceIndex); buffer[46] = e.Family; buffer[47] = e.Flags; buffer[48] = e.Material;
		Put32(buffer, 49, e.TintRgba); buffer[53] = (byte)boneDepth;
		for (var i = 0; i < boneDepth; i++) buffer[FixedBytes + i] = e.GetBone(i);
		return totalBytes;
	}

	internal static bool TryRead(byte[] buffer, int length, int surfaceCount, out ChainsawContactEvent e) {
		e = default;
		if (buffer == null || length < FixedBytes || length > buffer.Length) return false;
		var boneDepth = buffer[53];
		// The length must equal exactly 54 plus the stated depth, and a kind byte above
		// Damageable's value is rejected.
		if (boneDepth > MaxBoneDepth || length != FixedBytes + boneDepth || buffer[11] > (byte)ChainsawContactKind.Damageable) return false;
		var flags = (byte)(buffer[47] & KnownFlags);
		// Release events carry NaN points from ReleaseEvent, so finiteness is checked only for
		// other events, and release points are zeroed.
		var release = IsRelease(flags);
		var px = GetFloat(buffer, 20); var py = GetFloat(buffer, 24); var pz = GetFloat(buffer, 28);
		if (!release && (!ChainsawRules.IsFinite(px) || !ChainsawRules.IsFinite(py) || !ChainsawRules.IsFinite(pz))) return false;
		if (release) px = py = pz = 0f;
		e.WeaponId = Get64(buffer, 0); e.Tick = Get16(buffer, 8); e.HolderId = buffer[10]; e.Kind = (ChainsawContactKind)buffer[11];
		e.TargetId = Get64(buffer, 12); e.PointX = px; e.PointY = py; e.PointZ = pz;
		e.NormalX = GetSnorm(buffer, 32); e.NormalY = GetSnorm(buffer, 34); e.NormalZ = GetSnorm(buffer, 36);
		var normalLength = Math.Sqrt((double)e.NormalX * e.NormalX + (double)e.NormalY * e.NormalY + (double)e.NormalZ * e.NormalZ);
		// An all-zero normal becomes straight up (0,1,0). Any other normal is rescaled to unit
		// length, undoing the snorm quantization.
		if (normalLength == 0d) e.NormalY = 1f;
		else { e.NormalX = (float)(e.NormalX / normalLength); e.NormalY = (float)(e.NormalY / normalLength); e.NormalZ = (float)(e.NormalZ / normalLength); }
		e.StrikeX = GetSnorm(buffer, 38); e.StrikeY = GetSnorm(buffer, 40); e.StrikeZ = GetSnorm(buffer, 42);
		MeleeMarkRules.SanitizeStrike(ref e.StrikeX, ref e.StrikeY, ref e.StrikeZ);
		// The surface is read as signed, and becomes -1 when negative or not below surfaceCount. A
		// surfaceCount of 0 therefore always yields -1.
		var surface = (short)Get16(buffer, 44); e.SurfaceIndex = surface >= 0 && surface < surfaceCount ? surface : (short)-1;
		e.Family = ChainsawRules.IsWorldFamily(buffer[46]) ? buffer[46] : (byte)0; e.Flags = flags; e.Material = buffer[48];
		e.TintRgba = Get32(buffer, 49); e.BoneDepth = boneDepth;
		for (var i = 0; i < boneDepth; i++) e.SetBone(i, buffer[FixedBytes + i]);
		return true;
	}

	internal static bool IsRelease(byte flags) => (flags & FlagReleased) != 0;

	/// <summary>
	/// Surface -1 and a bone depth of 0. Write stores the NaN point bits as they are, and TryRead
	/// turns them into zeros.
	/// </summary>
	internal static ChainsawContactEvent ReleaseEvent(ulong weaponId, ushort tick, byte holderId, ChainsawContactKind kind, ulong targetId) =>
		new ChainsawContactEvent {
			WeaponId = weaponId, Tick = tick, HolderId = holderId, Kind = kind, TargetId = targetId,
			PointX = float.NaN, PointY = float.NaN, PointZ = float.NaN, SurfaceIndex = -1, Family = 0, Flags = FlagReleased
		};

	// Controller first: the Enemy component is the networked creature identity.
	internal static bool ResolveKind(bool enemyResolved, bool playerResolved, bool hittableResolved, out ChainsawContactKind kind) {
		// Priority runs enemy, then player, then damageable. When nothing resolved, kind is still
		// set to Damageable, but the method returns false.
		kind = enemyResolved ? ChainsawContactKind.Creature : playerResolved ? ChainsawContactKind.Player : ChainsawContactKind.Damageable;
		return enemyResolved || playerResolved || hittableResolved;
	}

	internal static bool IsDamageableCandidate(bool hasHittable, bool hittableIsEnemyHitbox, bool hittableIsPlayer, bool enemyInParents, bool playerInParents, bool ownOrHolderCollider) =>
		hasHittable && !hittableIsEnemyHitbox && !hittableIsPlayer && !enemyInParents && !playerInParents && !ownOrHolderCollider;

	/// <summary>
	/// Clears both halves, then takes up to the smallest of count, array length and 16. It stops at
	/// the first index outside 0..255; the unsigned cast also catches negatives. Example:
	/// [0,3,300,1] gives depth 2, and a null array gives depth 0.
	/// </summary>
	internal static int EncodeBonePath(int[] siblingIndicesRootFirst, int count, ref ChainsawContactEvent e) {
		e.BonePathLo = e.BonePathHi = 0;
		var depth = 0;
		if (siblingIndicesRootFirst != null) {
			var take = Math.Min(Math.Min(count, siblingIndicesRootFirst.Length), MaxBoneDepth);
			while (depth < take) {
				var i = siblingIndicesRootFirst[depth];
				if ((uint)i > 255) break;
				e.SetBone(depth++, (byte)i);
			}
		}
		e.BoneDepth = (byte)depth;
		return depth;
	}

	/// <summary>
	/// Red goes in the low byte and alpha in the high byte.
	/// </summary>
	internal static uint PackTint(float r, float g, float b, float a) =>
		TintByte(r) | ((uint)TintByte(g) << 8) | ((uint)TintByte(b) << 16) | ((uint)TintByte(a) << 24);

	internal static void UnpackTint(uint rgba, out float r, out float g, out float b, out float a) {
		r = (rgba & 0xFF) / 255f; g = ((rgba >> 8) & 0xFF) / 255f; b = ((rgba >> 16) & 0xFF) / 255f; a = (rgba >> 24) / 255f;
	}

	/// <summary>
	/// Ids 0–254 map to themselves. Ids of 255 and above all collapse to NoHolder.
	/// </summary>
	internal static byte HolderByte(ulong playerClientId) => playerClientId < NoHolder ? (byte)playerClientId : NoHolder;

	/// <summary>
	/// An event marked NoHolder never matches, even when the held id also maps to NoHolder.
	/// </summary>
	internal static bool IsCurrentHolder(byte eventHolder, bool weaponHeld, ulong heldByPlayerClientId) =>
		eventHolder != NoHolder && weaponHeld && eventHolder == HolderByte(heldByPlayerClientId);

	internal static string KindLogName(ChainsawContactKind kind) => kind switch {
		ChainsawContactKind.World => "world", ChainsawContactKind.Creature => "creature",
		ChainsawContactKind.Player => "player", ChainsawContactKind.Damageable => "damageable", _ => "unknown"
	};

	/// <summary>
	/// NaN or infinite becomes 0. Otherwise the value is clamped to 0..1 and rounded half away from
	/// zero. Example: 0.5 × 255 = 127.5, which becomes 128.
	/// </summary>
	private static byte TintByte(float value) => ChainsawRules.IsFinite(value)
		? (byte)Math.Round(Math.Max(0d, Math.Min(1d, (double)value)) * 255d, MidpointRounding.AwayFromZero) : (byte)0;
	/// <summary>
	/// A non-finite value becomes 0. Otherwise it is clamped to -1..1, scaled by 32767, and stored
	/// as a two's-complement short, so -1 is written as -32767.
	/// </summary>
	private static void PutSnorm(byte[] buffer, int offset, float value) => Put16(buffer, offset, unchecked((ushort)(short)(!ChainsawRules.IsFinite(value) ? 0 : Math.Round(Math.Max(-1d, Math.Min(1d, (double)value)) * 32767d, MidpointRounding.AwayFromZero))));
	private static float GetSnorm(byte[] buffer, int offset) => (short)Get16(buffer, offset) / 32767f;
	/// <summary>
	/// Raw IEEE bits are stored, so NaN survives the trip.
	/// </summary>
	private static void PutFloat(byte[] buffer, int offset, float value) => Put32(buffer, offset, (uint)BitConverter.SingleToInt32Bits(value));
	private static float GetFloat(byte[] buffer, int offset) => BitConverter.Int32BitsToSingle((int)Get32(buffer, offset));
	/// <summary>
	/// Little-endian, low byte first, matching Get16.
	/// </summary>
	private static void Put16(byte[] buffer, int offset, ushort value) { buffer[offset] = (byte)value; buffer[offset + 1] = (byte)(value >> 8); }
	private static ushort Get16(byte[] buffer, int offset) => (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
	private static void Put32(byte[] buffer, int offset, uint value) { for (var i = 0; i < 4; i++) buffer[offset + i] = (byte)(value >> (i << 3)); }
	private static uint Get32(byte[] buffer, int offset) => buffer[offset] | ((uint)buffer[offset + 1] << 8) | ((uint)buffer[offset + 2] << 16) | ((uint)buffer[offset + 3] << 24);
	private static void Put64(byte[] buffer, int offset, ulong value) { Put32(buffer, offset, (uint)value); Put32(buffer, offset + 4, (uint)(value >> 32)); }
	private static ulong Get64(byte[] buffer, int offset) => Get32(buffer, offset) | ((ulong)Get32(buffer, offset + 4) << 32);
}
