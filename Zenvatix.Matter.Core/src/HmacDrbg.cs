/*
 * Deterministic byte generator in the HMAC-DRBG form using HMAC-SHA256. The key K starts as 32
 * zero bytes and the value V as 32 bytes of 0x01, and Update mixes the seed or extra input into
 * both. Generate replaces V with HMAC(K, V) until enough output is copied, then runs Update again
 * to advance K and V before returning.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

internal sealed class HmacDrbg
{
    private byte[] key;
    private byte[] value;

    public HmacDrbg(byte[] seed)
    {
        this.key = new byte[32];
        this.value = new byte[32];
        for (int i = 0; i < this.value.Length; i++)
            this.value[i] = 0x01;

        this.Update(seed);
    }

    private void Update(byte[] providedData)
    {
        if (providedData == null)
            providedData = Array.Empty<byte>();

        HMACSHA256 hmac = new HMACSHA256(key);
        // Each round keys HMAC with the current K over V, a separator byte (0x00 in the first
        // round, 0x01 in the second) and the input, then refreshes V under the new K.
        byte[] data = value.Concat(new byte[] { 0x00 }).Concat(providedData).ToArray();
        key = hmac.ComputeHash(data);
        hmac = new HMACSHA256(key);
        this.value = hmac.ComputeHash(this.value);

        // Null input was already turned into an empty array, so this second round runs only for
        // non-empty input.
        if (providedData != null && providedData.Length > 0)
        {
            data = value.Concat(new byte[] { 0x01 }).Concat(providedData).ToArray();
            key = hmac.ComputeHash(data);
            hmac = new HMACSHA256(key);
            this.value = hmac.ComputeHash(this.value);
        }
    }

    public byte[] Generate(int count, byte[] additionalInput)
    {
        if (additionalInput != null && additionalInput.Length > 0)
            this.Update(additionalInput);

        HMACSHA256 hmac = new HMACSHA256(key);
        byte[] result = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            this.value = hmac.ComputeHash(this.value);
            // Output is taken 32 bytes per pass; for example, a count of 40 copies 32 bytes and
            // then 8.
            int length = Math.Min(this.value.Length, count - offset);
            Array.Copy(this.value, 0, result, offset, length);
            offset += length;
        }

        this.Update(additionalInput);
        return result;
    }
}
