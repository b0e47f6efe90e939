/*
 * Writes the library's error and informational messages as EventSource events 1 and 2. Each
 * NonEvent wrapper first checks that a listener has enabled its level.
 */
using System;
using System.Diagnostics.Tracing;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// The library's own diagnostic events.
/// </summary>
[EventSource(Name = "OpenTelemetry-Audit-Geneva")]
internal sealed class AuditExporterEventSource : EventSource
{
    public static readonly AuditExporterEventSource Log = new();

    [NonEvent]
    public void EmitErrorEvent(Exception ex)
    {
        // Checked first so that ex.ToString(), with its stack trace, is built only when a listener
        // wants errors.
        if (IsEnabled(EventLevel.Error, EventKeywords.All))
        {
            Error(ex.ToString());
        }
    }

    [NonEvent]
    public void EmitInformationalEvent(string message)
    {
        if (IsEnabled(EventLevel.Informational, EventKeywords.All))
        {
            Informational(message);
        }
    }

    [Event(1, Message = "Audit error: {0}", Level = EventLevel.Error)]
    public void Error(string exception) => WriteEvent(1, exception);

    [Event(2, Message = "{0}", Level = EventLevel.Informational)]
    public void Informational(string message) => WriteEvent(2, message);
}
