/*
 * Event argument pairing an exception with a flag that marks the failure as fatal; both are set
 * once in the constructor.
 */
using System;

internal sealed class FailureEventArgs : EventArgs
{
    private readonly Exception exception;
    private readonly bool fatal;

    internal FailureEventArgs(Exception exception, bool fatal)
    {
        this.exception = exception;
        this.fatal = fatal;
    }

    internal Exception GetException()
    {
        return this.exception;
    }

    internal bool IsFatal()
    {
        return this.fatal;
    }
}
