namespace Zenvatix.Utility
{
    /// <summary>
    /// A non-negative big integer read from and written to unsigned big-endian bytes, as the SRP
    /// numbers travel; the arithmetic is handed on to System.Numerics.
    /// </summary>
    class BigInteger
    {
        private readonly System.Numerics.BigInteger _value;

        public BigInteger(byte[] data) : this(new System.Numerics.BigInteger(data, true, true))
        {
        }

        private BigInteger(System.Numerics.BigInteger value)
        {
            _value = value;
        }

        public BigInteger modPow(BigInteger exponent, BigInteger modulus)
        {
            return ModularExponentiation(this, exponent, modulus);
        }

        public static BigInteger ModularExponentiation(BigInteger value, BigInteger exponent, BigInteger modulus)
        {
            return new BigInteger(System.Numerics.BigInteger.ModPow(value._value, exponent._value, modulus._value));
        }

        public byte[] getBytes()
        {
            return _value.ToByteArray(true, true);
        }

        public static BigInteger operator +(BigInteger a, BigInteger b) => new BigInteger(a._value + b._value);
        public static BigInteger operator -(BigInteger a, BigInteger b) => new BigInteger(a._value - b._value);
        public static BigInteger operator *(BigInteger a, BigInteger b) => new BigInteger(a._value * b._value);
        public static BigInteger operator %(BigInteger a, BigInteger b) => new BigInteger(a._value % b._value);
    }
}
