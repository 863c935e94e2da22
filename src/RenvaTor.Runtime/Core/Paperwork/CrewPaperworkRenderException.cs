/*
 * An InvalidOperationException that also keeps the string it was constructed with in Reason.
 */
using System;

namespace RenvaTor.Runtime.Core.Paperwork;

internal sealed class CrewPaperworkRenderException : InvalidOperationException
{
    public CrewPaperworkRenderException(string reason)
        : base(reason)
    {
        Reason = reason;
    }

    internal string Reason { get; }
}
