namespace OpenTelemetry.Audit.Geneva
{
    /// <summary>
    /// The category of an audited operation
    /// </summary>
    public enum OperationCategory
    {
        /// <summary>
        /// Other category; needs an OperationCategoryDescription
        /// </summary>
        Other = 1,
    }
}
