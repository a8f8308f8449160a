/*
 * Exception that carries a string key and integer status alongside its message.
 */
using System;

namespace Allevik.Platform.Server;

internal sealed class DealerInvoiceWarningException(string key, string message, int status) : Exception(message)
{
    internal string Key { get; } = key;
    internal int Status { get; } = status;
}
