namespace OpenTelemetry.Audit.Geneva
{
    /// <summary>
    /// The destination to emit audit records
    /// </summary>
    public enum AuditLogDestination
    {
        /// <summary>
        /// OS Security Event log. Only works for Windows.
        /// </summary>
        SecurityEvent = 0,

        /// <summary>
        /// ETW. Only works for Windows.
        /// </summary>
        ETW = 1,

        /// <summary>
        /// Unix Domain Socket for Linux
        /// </summary>
        UnixDomainSocket = 2,
    }
}
