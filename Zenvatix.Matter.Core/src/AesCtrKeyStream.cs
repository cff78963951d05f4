/*
 * Produces an AES counter-mode keystream and XORs it into caller buffers in place. The constructor
 * sets up AES in ECB mode with no padding and copies the IV into a 16-byte counter block. Each
 * refill encrypts the counter into a 16-byte keystream block and then increments the counter. The
 * position field carries over between Apply calls, so successive calls continue one stream.
 */
using System;
using System.Security.Cryptography;

internal sealed class AesCtrKeyStream : IDisposable
{
    private readonly Aes aes;
    private readonly byte[] counter;
    private readonly byte[] keyStream;
    private int position;

    public AesCtrKeyStream(byte[] key, byte[] iv)
    {
        if (key == null)
            throw new ArgumentNullException(midaLio.StringDecoder.Decode("ivd3"));
        if (iv == null)
            throw new ArgumentNullException(midaLio.StringDecoder.Decode("j/1gbEc="));

        this.aes = Aes.Create();
        this.aes.Key = key;
        this.aes.Mode = CipherMode.ECB;
        this.aes.Padding = PaddingMode.None;

        this.counter = new byte[16];
        // An IV shorter than 16 bytes leaves the remaining counter bytes zero, and bytes past 16
        // are ignored.
        Array.Copy(iv, 0, this.counter, 0, Math.Min(iv.Length, 16));

        this.keyStream = new byte[16];
        // Starting at 16 marks the block as used up, so the first byte Apply handles forces a
        // refill from the initial counter.
        this.position = 16;
    }

    public Span<byte> Apply(Span<byte> data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            if (this.position >= 16)
            {
                this.RefillKeyStream();
                this.position = 0;
            }

            data[i] ^= this.keyStream[this.position++];
        }

        return data;
    }

    public void Dispose()
    {
        this.aes?.Dispose();
        System.Array.Clear(this.counter, 0, this.counter.Length);
        System.Array.Clear(this.keyStream, 0, this.keyStream.Length);
    }

    private void RefillKeyStream()
    {
        using (ICryptoTransform encryptor = this.aes.CreateEncryptor())
            encryptor.TransformBlock(this.counter, 0, 16, this.keyStream, 0);

        this.IncrementCounter();
    }

    private void IncrementCounter()
    {
        for (int i = 15; i >= 0; i--)
        {
            // The counter is a big-endian integer, and the carry stops at the first byte that does
            // not wrap to zero; for example, ...00 FF becomes ...01 00.
            if (++this.counter[i] != 0x00)
                break;
        }
    }        
}
