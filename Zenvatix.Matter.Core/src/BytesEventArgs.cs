/*
 * Event argument carrying a byte payload; GetPayload returns the same array the constructor
 * received.
 */
using System;

internal sealed class BytesEventArgs : EventArgs
{
    private readonly byte[] payload;

    internal BytesEventArgs(byte[] payload)
    {
        this.payload = payload;
    }

    internal byte[] GetPayload()
    {
        return this.payload;
    }
}
