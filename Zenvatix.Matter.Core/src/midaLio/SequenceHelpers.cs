/*
 * Null-checking helpers for reading the first list item and comparing byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace midaLio
{
		[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
		internal static class SequenceHelpers
		{
			/// <summary>
			/// Throws on a null list and returns default(T) for an empty one, so a default result
			/// does not show whether the list was empty.
			/// </summary>
			internal static T FirstOrDefaultItem<T>(List<T> items)
			{
				if (items == null)
				{
					throw new ArgumentNullException();
				}
				if (items.Count > 0)
				{
					return items[0];
				}
				return default(T);
			}

			/// <summary>
			/// Either argument being null throws. The same reference is equal without a scan;
			/// otherwise both lengths and every byte must match, and the loop stops at the first
			/// difference.
			/// </summary>
			internal static bool BytesEqual(byte[] left, byte[] right)
			{
				if (left == null || right == null)
				{
					throw new ArgumentNullException();
				}
				if (left == right)
				{
					return true;
				}
				if (left.Length != right.Length)
				{
					return false;
				}
				for (int i = 0; i < left.Length; i++)
				{
					if (left[i] != right[i])
					{
						return false;
					}
				}
				return true;
			}
		}
}
