using System;
using Microsoft.Extensions.Logging;

namespace OpenTelemetry.Audit.Geneva;

public class AuditLoggerFactory : IDisposable
{
    private static readonly object SyncObj = new();

    private readonly ILoggerFactory _factory;
    /// <summary>
    /// Process-wide singleton. A null value doubles as the disposed flag that LogAudit checks.
    /// </summary>
    private static AuditLoggerFactory Instance;
    private bool _disposed;

    /// <summary>
    ///     <para>Constructor for creating the instance of <see cref="AuditLoggerFactory" />.</para>
    ///     <para>Use the <see cref="Create" /> method to get an instance of <see cref="AuditLoggerFactory" />.</para>
    /// </summary>
    /// <param name="configure">An action for configuring <see cref="ExporterOptions" />.</param>
    private AuditLoggerFactory(Action<AuditOptions> configure)
    {
        _factory = LoggerFactory.Create(builder =>
        {
            builder.AddOpenTelemetry(options =>
            {
                options.AddGenevaAudit(configure);
            });
        });
    }

    /// <summary>
    ///     <para>Initializes the provider with a <see cref="ILoggerFactory" /></para>
    ///     If an instance of provider is already created, an the existing instance is returned,
    ///     no configuration actions are performed, no further instances can be created using this method.
    /// </summary>
    public static AuditLoggerFactory Create(Action<AuditOptions> configure)
    {
        // Double-checked lock. The first caller's configure wins, and later configure actions are
        // ignored without notice.
        if (Instance != null)
        {
            return Instance;
        }

        lock (SyncObj)
        {
            if (Instance != null)
            {
                return Instance;
            }
            // Building the factory runs AddGenevaAudit, which reinitializes the static heartbeats
            // and diagnostics handler.
            Instance = new AuditLoggerFactory(configure);
        }
        return Instance;
    }

    public ILogger CreateDataPlaneLogger()
    {
        // Category names must match TableNameMappings keys so records route to those tables.
        return _factory.CreateLogger("AsmAuditDP");
    }

    public ILogger CreateControlPlaneLogger()
    {
        return _factory.CreateLogger("AsmAuditCP");
    }

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Also true before the first Create, so LogAudit fails until a factory exists.
    /// </summary>
    internal static bool IsDisposed => Instance == null;

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _factory?.Dispose();
                // Clearing Instance lets a later Create build a fresh factory. The shared static
                // diagnostics, heartbeats and event source are torn down too.
                Instance = null;
                DiagnosticFactory.Dispose();
                HeartbeatsRunner.Dispose();
                AuditExporterEventSource.Log.Dispose();
            }

            _disposed = true;
        }
    }
}
