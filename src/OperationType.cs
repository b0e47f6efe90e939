namespace OpenTelemetry.Audit.Geneva
{
    /// <summary>
    /// The type of an audited operation
    /// </summary>
    public enum OperationType
    {
        Read = 1,
        Create = 2,
        Update = 3,
        Delete = 4,
    }
}
