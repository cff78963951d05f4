/*
 * Point arithmetic on four-component and three-component structures, built entirely from FieldOps
 * calls, plus a fixed-window scalar routine that reads rows of PrecomputeTable. ComputeBasePoint
 * recodes a 32-byte scalar into 64 signed digits and accumulates table entries for the odd digit
 * positions. It then runs SquarePoint once and the DoublePoint and MixAdd pair three times, and
 * finally adds entries for the even positions. Every lookup goes through Select, which visits each
 * entry of a row and keeps one through flag-driven moves instead of indexing by the digit.
 */
namespace midaLio
{
	internal static class PointMath
	{
		public static void AddPoints(out CompletedPoint result, ref CipherState point, ref EndpointTriple precomp)
		{
			// Later calls read result components that earlier calls wrote, and t is built from
			// point.L twice, so reordering these steps changes the output.
			FieldOps.f(out result.f, ref point.R, ref point.f);
			FieldOps.L(out result.R, ref point.R, ref point.f);
			FieldOps.R(out result.L, ref result.f, ref precomp.Primary);
			FieldOps.R(out result.R, ref result.R, ref precomp.Secondary);
			FieldOps.R(out result.M, ref precomp.Tertiary, ref point.M);
			IntBlock t;
			FieldOps.f(out t, ref point.L, ref point.L);
			FieldOps.L(out result.f, ref result.L, ref result.R);
			FieldOps.f(out result.R, ref result.L, ref result.R);
			FieldOps.f(out result.L, ref t, ref result.M);
			FieldOps.L(out result.M, ref t, ref result.M);
		}

		public static void DoublePoint(out ProjectivePoint result, ref CompletedPoint point)
		{
			FieldOps.R(out result.f, ref point.f, ref point.M);
			FieldOps.R(out result.R, ref point.R, ref point.L);
			FieldOps.R(out result.L, ref point.L, ref point.M);
		}

		public static void ToExtended(out CipherState result, ref CompletedPoint point)
		{
			FieldOps.R(out result.f, ref point.f, ref point.M);
			FieldOps.R(out result.R, ref point.R, ref point.L);
			FieldOps.R(out result.L, ref point.L, ref point.M);
			FieldOps.R(out result.M, ref point.f, ref point.R);
		}

		public static void MixAdd(out CompletedPoint result, ref ProjectivePoint point)
		{
			FieldOps.L(out result.f, ref point.f);
			FieldOps.L(out result.L, ref point.R);
			FieldOps.M(out result.M, ref point.L);
			FieldOps.f(out result.R, ref point.f, ref point.R);
			IntBlock t;
			FieldOps.L(out t, ref result.R);
			FieldOps.f(out result.R, ref result.L, ref result.f);
			FieldOps.L(out result.L, ref result.L, ref result.f);
			FieldOps.L(out result.f, ref t, ref result.R);
			FieldOps.L(out result.M, ref result.M, ref result.L);
		}

		public static void SetIdentity(out CipherState result)
		{
			FieldOps.f(out result.f);
			FieldOps.R(out result.R);
			FieldOps.R(out result.L);
			FieldOps.f(out result.M);
		}

		public static void SquarePoint(out CompletedPoint result, ref CipherState point)
		{
			ProjectivePoint projective;
			// Only the first three components are copied, so the fourth plays no part in this
			// step.
			PointMath.CopyPoint(out projective, ref point);
			PointMath.MixAdd(out result, ref projective);
		}

		public static void ApplyScalarMask(byte[] output, int offset, ref CipherState point)
		{
			IntBlock recip;
			FieldOps.f(out recip, ref point.L);
			IntBlock x;
			FieldOps.R(out x, ref point.f, ref recip);
			IntBlock y;
			FieldOps.R(out y, ref point.R, ref recip);
			FieldOps.f(output, offset, ref y);
			output[offset + 31] ^= (byte)(FieldOps.yu(ref x) << 7);
		}

		public static void CopyPoint(out ProjectivePoint result, ref CipherState point)
		{
			result.f = point.f;
			result.R = point.R;
			result.L = point.L;
		}

		public static void SetPrecompZero(out EndpointTriple result)
		{
			FieldOps.R(out result.Primary);
			FieldOps.R(out result.Secondary);
			FieldOps.f(out result.Tertiary);
		}

		private static byte Equal(byte a, byte b)
		{
			// The difference is promoted to int: diff 0 gives -1, whose unsigned shift by 31 is 1,
			// while diff 1..255 gives 0..254 and shifts to 0. For example, Equal(3,3) is 1 and
			// Equal(3,5) is 0.
			byte diff = (byte)(a ^ b);
			return (byte)(diff - 1 >>> 31);
		}

		private static byte Negative(sbyte value)
		{
			// Sign extension to long puts 1 in the top bit only for negative values, so for
			// example -3 gives 1 and 5 gives 0.
			return (byte)((long)value >>> 63);
		}

		private static void ConditionalMove(ref EndpointTriple dest, ref EndpointTriple src, byte flag)
		{
			FieldOps.f(ref dest.Primary, ref src.Primary, (int)flag);
			FieldOps.f(ref dest.Secondary, ref src.Secondary, (int)flag);
			FieldOps.f(ref dest.Tertiary, ref src.Tertiary, (int)flag);
		}

		private static void Select(out EndpointTriple result, int position, sbyte digit)
		{
			EndpointTriple negated = default(EndpointTriple);
			byte isNegative = PointMath.Negative(digit);
			// For a negative digit the mask is all ones, so for example -3 - (-6) = 3. For a
			// non-negative digit the mask is zero and the digit is kept, so 5 stays 5.
			byte absolute = (byte)((int)digit - ((int)(-(int)isNegative) & (int)digit << 1));
			// A digit of 0 matches none of the moves below, so the result keeps this
			// SetPrecompZero value.
			PointMath.SetPrecompZero(out result);
			// Row entries 0..7 correspond to magnitudes 1..8. All eight are visited whatever the
			// digit.
			EndpointTriple[] row = PrecomputeTable.f[position];
			PointMath.ConditionalMove(ref result, ref row[0], PointMath.Equal(absolute, 1));
			PointMath.ConditionalMove(ref result, ref row[1], PointMath.Equal(absolute, 2));
			PointMath.ConditionalMove(ref result, ref row[2], PointMath.Equal(absolute, 3));
			PointMath.ConditionalMove(ref result, ref row[3], PointMath.Equal(absolute, 4));
			PointMath.ConditionalMove(ref result, ref row[4], PointMath.Equal(absolute, 5));
			PointMath.ConditionalMove(ref result, ref row[5], PointMath.Equal(absolute, 6));
			PointMath.ConditionalMove(ref result, ref row[6], PointMath.Equal(absolute, 7));
			PointMath.ConditionalMove(ref result, ref row[7], PointMath.Equal(absolute, 8));
			// The alternate entry swaps the first two components and passes the third through the
			// single-argument FieldOps.R. It replaces the result only for negative digits.
			negated.Primary = result.Secondary;
			negated.Secondary = result.Primary;
			FieldOps.R(out negated.Tertiary, ref result.Tertiary);
			PointMath.ConditionalMove(ref result, ref negated, isNegative);
		}

		public static void ComputeBasePoint(out CipherState result, byte[] scalar, int offset)
		{
			sbyte[] digits = new sbyte[64];
			// Each byte splits into its low nibble and then its high nibble, giving digits 0..15.
			// The scalar needs 32 bytes from offset.
			for (int i = 0; i < 32; i++)
			{
				digits[2 * i] = (sbyte)(scalar[offset + i] & 15);
				digits[2 * i + 1] = (sbyte)((scalar[offset + i] >> 4) & 15);
			}
			sbyte carry = 0;
			for (int i = 0; i < 63; i++)
			{
				// Adding 8 and shifting right by 4 moves values 8..15 down by 16 and carries 1
				// into the next digit. For example, 12 becomes -4 with carry 1, and 7 stays 7 with
				// carry 0, leaving digits 0..62 in -8..7.
				digits[i] += carry;
				carry = (sbyte)(digits[i] + 8);
				carry = (sbyte)((int)carry >> 4);
				digits[i] -= (sbyte)((int)carry << 4);
			}
			// The last digit is not reduced. To stay within the table's magnitudes 1..8, the high
			// nibble of the final scalar byte must be at most 7.
			digits[63] += carry;
			PointMath.SetIdentity(out result);
			// The odd positions 1, 3, ..., 63 map to rows 0..31 through i / 2.
			for (int i = 1; i < 64; i += 2)
			{
				CompletedPoint sum;
				EndpointTriple precomp;
				PointMath.Select(out precomp, i / 2, digits[i]);
				PointMath.AddPoints(out sum, ref result, ref precomp);
				PointMath.ToExtended(out result, ref sum);
			}
			CompletedPoint completed;
			PointMath.SquarePoint(out completed, ref result);
			ProjectivePoint projective;
			PointMath.DoublePoint(out projective, ref completed);
			PointMath.MixAdd(out completed, ref projective);
			PointMath.DoublePoint(out projective, ref completed);
			PointMath.MixAdd(out completed, ref projective);
			PointMath.DoublePoint(out projective, ref completed);
			PointMath.MixAdd(out completed, ref projective);
			PointMath.ToExtended(out result, ref completed);
			// The even positions 0, 2, ..., 62 also map to rows 0..31, so each row serves one odd
			// and one even digit.
			for (int i = 0; i < 64; i += 2)
			{
				CompletedPoint sum;
				EndpointTriple precomp;
				PointMath.Select(out precomp, i / 2, digits[i]);
				PointMath.AddPoints(out sum, ref result, ref precomp);
				PointMath.ToExtended(out result, ref sum);
			}
		}
	}
}
