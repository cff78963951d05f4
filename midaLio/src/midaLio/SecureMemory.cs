/*
 * Compares byte ranges without stopping at the first mismatch, and zeroes buffers or struct
 * variables. Each ConstantTimeEquals overload checks its arguments, throwing rather than returning
 * false on nulls, bad offsets or unequal lengths. It then passes the ranges to EqualityMask, whose
 * result 1 means equal. The Wipe overloads validate and route to ClearRange, and Reset overwrites
 * a caller's struct variable with its default.
 */
using System;
using System.Runtime.CompilerServices;

namespace midaLio;

internal static class SecureMemory
{
	public static bool ConstantTimeEquals(byte[] left, byte[] right)
	{
		if (left == null)
		{
			throw new ArgumentNullException(StringCipher.Decode("Fw=="));
		}
		if (right == null)
		{
			throw new ArgumentNullException(StringCipher.Decode("Iw=="));
		}
		// Unequal lengths throw rather than yield false.
		if (left.Length != right.Length)
		{
			throw new ArgumentException(StringCipher.Decode(""));
		}
		return EqualityMask(left, 0, right, 0, left.Length) != 0;
	}

	public static bool ConstantTimeEquals(ArraySegment<byte> left, ArraySegment<byte> right)
	{
		if (left.Array == null)
		{
			throw new ArgumentNullException(StringCipher.Decode("CXFAETPf9A=="));
		}
		if (right.Array == null)
		{
			throw new ArgumentNullException(StringCipher.Decode("CHFAETPf9A=="));
		}
		if (left.Count != right.Count)
		{
			throw new ArgumentException(StringCipher.Decode(""));
		}
		return EqualityMask(left.Array, left.Offset, right.Array, right.Offset, left.Count) != 0;
	}

	public static bool ConstantTimeEquals(byte[] left, int leftOffset, byte[] right, int rightOffset, int count)
	{
		if (left == null)
		{
			throw new ArgumentNullException(StringCipher.Decode("Fw=="));
		}
		if (leftOffset < 0)
		{
			throw new ArgumentOutOfRangeException(StringCipher.Decode("Iw=="), StringCipher.Decode(""));
		}
		if (right == null)
		{
			throw new ArgumentNullException(StringCipher.Decode("PQ=="));
		}
		if (rightOffset < 0)
		{
			throw new ArgumentOutOfRangeException(StringCipher.Decode("PA=="), StringCipher.Decode(""));
		}
		if (count < 0)
		{
			throw new ArgumentOutOfRangeException(StringCipher.Decode("BA=="), StringCipher.Decode(""));
		}
		// Written as a subtraction, which cannot overflow the way offset plus count could.
		if (left.Length - leftOffset < count)
		{
			throw new ArgumentException(StringCipher.Decode(""));
		}
		if (right.Length - rightOffset < count)
		{
			throw new ArgumentException(StringCipher.Decode(""));
		}
		return EqualityMask(left, leftOffset, right, rightOffset, count) != 0;
	}

	/// <summary>
	/// Each byte pair is XORed and ORed into difference with no early exit, so the loop always runs
	/// count times. Difference ends in 0..255 and is 0 only if every pair matches.
	/// </summary>
	private static uint EqualityMask(byte[] left, int leftOffset, byte[] right, int rightOffset, int count)
	{
		int difference = 0;
		for (int index = 0; index < count; index++)
		{
			difference |= left[leftOffset + index] ^ right[rightOffset + index];
		}
		// Maps difference to 1 or 0. For 0, difference - 1 is -1 and the unsigned shift leaves
		// 0x00FFFFFF, whose low bit is 1. For 5, 4 >>> 8 is 0. With count 0 the ranges count as
		// equal.
		return (uint)(1 & ((difference - 1) >>> 8));
	}

	public static void Wipe(byte[] buffer)
	{
		if (buffer == null)
		{
			throw new ArgumentNullException(StringCipher.Decode("Fw=="));
		}
		ClearRange(buffer, 0, buffer.Length);
	}

	public static void Wipe(byte[] buffer, int offset, int count)
	{
		if (buffer == null)
		{
			throw new ArgumentNullException(StringCipher.Decode("Fw=="));
		}
		if (offset < 0)
		{
			throw new ArgumentOutOfRangeException(StringCipher.Decode("Iw=="));
		}
		if (count < 0)
		{
			throw new ArgumentOutOfRangeException(StringCipher.Decode("PQ=="), StringCipher.Decode("IzpwFijM6NhRPG4WL8qtlUx/MQ=="));
		}
		// The uint casts make an overflowing offset + count wrap to a value above any array
		// length, so that case fails here too.
		if ((uint)(offset + count) > (uint)buffer.Length)
		{
			throw new ArgumentException(StringCipher.Decode(""));
		}
		SecureMemory.ClearRange(buffer, offset, count);
	}

	public static void Wipe(ArraySegment<byte> segment)
	{
		if (segment.Array == null)
		{
			throw new ArgumentNullException(StringCipher.Decode(""));
		}
		ClearRange(segment.Array, segment.Offset, segment.Count);
	}

	/// <summary>
	/// NoInlining keeps the JIT from folding the clear into callers.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void ClearRange(byte[] buffer, int offset, int count)
	{
		Array.Clear(buffer, offset, count);
	}

	/// <summary>
	/// Assigning default through ref overwrites the caller's own variable.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void Reset<T>(ref T value) where T : struct
	{
		value = default(T);
	}
}
