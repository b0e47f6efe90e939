namespace OpenTelemetry.Audit.Geneva
{
    /// <summary>
    /// Wrapper around a pointer to a security identifier structure.
    /// </summary>
    internal class SecurityIdentifierWrapper
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityIdentifierWrapper"/> class.
        /// </summary>
        /// <param name="ptr">
        /// Pointer to the Win32 SID structure.
        /// </param>
        public SecurityIdentifierWrapper(nint ptr)
        {
            // The wrapper only holds the address and frees nothing, so whoever produced the
            // pointer keeps ownership and must release it after the last use of this object.
            this.PointerToSID = ptr;
        }

        /// <summary>
        /// The pointer to the Win32 SID structure
        /// </summary>
        public nint PointerToSID { get; private set; }
    }
}
