namespace OpenTelemetry.Audit.Geneva
{
    /// <summary>
    /// The result of an audited operation
    /// </summary>
    public enum OperationResult
    {
        /// <summary>
        /// The operation succeeded
        /// </summary>
        Success = 1,

        /// <summary>
        /// The operation failed; needs an OperationResultDescription
        /// </summary>
        Failure = 2,
    }
}
