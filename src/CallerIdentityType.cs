namespace OpenTelemetry.Audit.Geneva
{
    /// <summary>
    /// The type of caller identity
    /// </summary>
    public enum CallerIdentityType
    {
        /// <summary>
        /// Other identity
        /// </summary>
        Other = 1,

        /// <summary>
        /// UPN identity
        /// </summary>
        UPN = 2,

        /// <summary>
        /// PUID identity
        /// </summary>
        PUID = 3,

        /// <summary>
        /// ObjectID identity
        /// </summary>
        ObjectID = 4,

        /// <summary>
        /// Certificate identity
        /// </summary>
        Certificate = 5,

        /// <summary>
        /// Claim identity
        /// </summary>
        Claim = 6,

        /// <summary>
        /// Username identity
        /// </summary>
        Username = 7,

        /// <summary>
        /// AccessKeyName identity
        /// </summary>
        AccessKeyName = 8,

        /// <summary>
        /// SubscriptionID identity
        /// </summary>
        SubscriptionID = 9,

        /// <summary>
        /// ApplicationID identity
        /// </summary>
        ApplicationID = 10,

        /// <summary>
        /// TenantId identity
        /// </summary>
        TenantId = 11,

        /// <summary>
        /// TokenID identity
        /// </summary>
        TokenId = 12,

        /// <summary>
        /// SasURL identity
        /// </summary>
        SasURL = 13,

        /// <summary>
        /// System identity
        /// </summary>
        System = 14,
    }
}
