namespace OpenTelemetry.Audit.Geneva
{
    /// <summary>
    /// Win32 error codes that the native wrapper handles by value.
    /// </summary>
    internal static class NativeResultCodes
    {
        internal const int ERROR_NO_TOKEN = 1008;
        internal const int ERROR_NOT_ALL_ASSIGNED = 1300;
    }
}
