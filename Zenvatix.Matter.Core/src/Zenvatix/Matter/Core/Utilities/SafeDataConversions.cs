using System;

namespace Zenvatix.Matter.Core.Utilities
{
    /// <summary>
    /// Creates safe byte[] to data type conversions as a utility function.
    /// </summary>
    public static class SafeDataConversions
    {
        /// <summary>
        /// Converts from byte array to ushort such that Byte 0 is the LSB and Byte 1 is the MSB.
        /// </summary>
        public static ushort ConvertToUshort(byte[] data)
        {
            if (data.Length == 1)
            {
                return data[0];
            }
            else if (data.Length == 2)
            {
                return BitConverter.ToUInt16(data, 0);
            }
            else
            {
                throw new ArgumentException("Data length is not 1 or 2 : " + BitConverter.ToString(data));
            }
        }

        /// <summary>
        /// Converts from byte array to uint such that B0 is the LSB, B3 is the MSB.
        /// ATTRIBUTES: B3, B2, B1, B0
        /// </summary>
        public static uint ConvertToUint(byte[] data)
        {
            if (data.Length > 4)
            {
                throw new ArgumentException("Data length is greater than 4: " + BitConverter.ToString(data));
            }

            if (data.Length == 4)
            {
                return BitConverter.ToUInt32(data, 0);
            }
            else if (data.Length == 3)
            {
                return (uint) (data[0] | data[1] << 8 | data[2] << 16);
            }
            else
            {
                return ConvertToUshort(data);
            }
        }
        
        /// <summary>
        /// Converts a value within the range of 0 to currentMaxValue to a value within the range of 0 to newMaxValue.
        /// </summary>
        /// <param name="valueToScale">The value to be scaled.</param>
        /// <param name="currentMaxValue">The current maximum value of the range.</param>
        /// <param name="newMaxValue">The new maximum value of the range.</param>
        public static ushort ScaleValue(ushort valueToScale, ushort currentMaxValue, ushort newMaxValue)
        {
            return (ushort)Math.Round(((double)valueToScale / currentMaxValue) * newMaxValue);
        }
    }
}
