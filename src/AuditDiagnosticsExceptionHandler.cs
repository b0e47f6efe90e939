using System;
using System.Collections.Generic;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// Builds, reports and throws the library's exceptions, and keeps the last export error for
/// LogAudit to rethrow.
/// </summary>
internal static class AuditDiagnosticsExceptionHandler
{
    /// <summary>
    /// Kept per thread: the exporter runs inline on the thread that called LogAudit.
    /// </summary>
    [ThreadStatic]
    private static Exception LastException;

    /// <summary>
    /// Set while an exception is being emitted, so an emit that itself fails throws without
    /// emitting again.
    /// </summary>
    [ThreadStatic]
    private static bool Emitting;

    internal static void Initialize(AuditOptions auditOptions)
    {
        DiagnosticFactory.Initialize(auditOptions);
    }

    /// <summary>
    /// Builds T from the arguments, as one of its constructors takes them, emits it as an error
    /// event and an AsmAuditDG record, then throws it.
    /// </summary>
    internal static void EmitAndThrow<T>(params object[] args)
        where T : Exception
    {
        var exception = (T)Activator.CreateInstance(typeof(T), args);

        if (!Emitting)
        {
            Emitting = true;
            try
            {
                AuditExporterEventSource.Log.EmitErrorEvent(exception);
                DiagnosticFactory.Log(AuditType.Diagnostic, new Dictionary<string, string>
                {
                    ["ExceptionType"] = typeof(T).FullName,
                    ["Message"] = exception.Message,
                });
            }
            finally
            {
                Emitting = false;
            }
        }

        throw exception;
    }

    internal static void SetLastException(Exception exception)
    {
        LastException = exception;
    }

    internal static Exception GetLastException()
    {
        return LastException;
    }
}
