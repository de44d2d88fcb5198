/*
 * An exception that carries a caller-supplied message and can be caught apart from other
 * InvalidOperationException cases.
 */
using System;

namespace TorveRa;

internal sealed class GestoresConnectionRequiredException : InvalidOperationException
{
    public GestoresConnectionRequiredException(string message)
        : base(message)
    {
    }
}
