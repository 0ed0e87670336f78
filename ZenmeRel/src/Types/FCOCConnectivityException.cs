/*
 * Defines a plain exception type whose constructors pass any message and cause straight to the
 * base Exception.
 */
using System;

namespace ZenmeRel.Types;

/// <summary>
/// Exception for TORTEDOR connectivity issues
/// </summary>
public class FCOCConnectivityException : Exception
{
    public FCOCConnectivityException() { }

    public FCOCConnectivityException(string szMessage)
        : base(szMessage) { }

    /// <summary>
    /// Keeps the underlying failure as InnerException, so its type and stack trace stay available
    /// to handlers.
    /// </summary>
    public FCOCConnectivityException(string szMessage, Exception oInnerException)
        : base(szMessage, oInnerException) { }
}
