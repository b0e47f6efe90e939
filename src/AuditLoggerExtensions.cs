/*
 * Validates an audit record, logs it through an ILogger and then surfaces any exception the export
 * path recorded. LogAudit checks the factory state and, on Linux, the socket file, validates the
 * record, converts it to a message template with its values, and logs it at Information level.
 * Afterwards it rethrows the last recorded exception and starts heartbeats.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace OpenTelemetry.Audit.Geneva;

public static class AuditLoggerExtensions
{
    /// <summary>
    ///     Logs an Audit Record.
    /// </summary>
    public static void LogAudit(this ILogger logger, AuditRecord auditRecord)
    {
        // The factory counts as disposed whenever its static instance is null, which is also the
        // case before Create has been called.
        CheckFactoryIsNotDisposed();

        CheckSocketFileExistsForLinux();

        AuditRecordValidator.CheckNullAuditRecord(auditRecord);

        AuditRecordValidator.ValidateAuditRecord(auditRecord);

        var (messageTemplate, templateValues) = AuditRecordSerializer.ConvertAuditRecordToTemplateFormat(auditRecord);

        logger.LogInformation(messageTemplate, templateValues);

        // Bubble up exceptions from the LogInformation call
        CheckForExceptionsAndThrowIfAny();

        // Reached only if nothing above threw, so heartbeats are started only after a successful
        // log call.
        HeartbeatsRunner.Start();
    }

    private static readonly bool IsLinuxOS =
        RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    private static void CheckSocketFileExistsForLinux()
    {
        if (IsLinuxOS && !AuditConnectionStringHelper.UnixSocketFileExists)
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<Exception>("Unix domain socket file not found: "
                + AuditConnectionStringHelper.DefaultLinuxConnectionString + ".");
        }
    }

    private static void CheckFactoryIsNotDisposed()
    {
        if (AuditLoggerFactory.IsDisposed)
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<Exception>($"{nameof(LogAudit)} failed because {nameof(AuditLoggerFactory)} is disposed.");
        }
    }

    /// <summary>
    ///     Bubbles up exceptions caught by <see cref="AuditLogExporter" /> and <see cref="AuditRecordSerializer" />, if any.
    /// </summary>
    private static void CheckForExceptionsAndThrowIfAny()
    {
        var exception = AuditDiagnosticsExceptionHandler.GetLastException();
        if (exception != null)
        {
            // Rethrowing with throw exception resets the exception's stack trace to this point.
            throw exception;
        }
    }
}
