/*
 * Declares two logging callback signatures, one taking a level and an exception with an
 * inner-exception flag that defaults to false, one taking a level, a message and extra arguments.
 */
using System;

using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.WebDav.Library
{
    public delegate void WebDavClientExceptionLogger(LogLevel log_level, Exception ex, Boolean log_inner_exceptions = false);

    public delegate void WebDavClientLogger(LogLevel log_level, String message, params Object[] args);
}
