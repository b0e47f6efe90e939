/*
 * Sends one batch of audit strings together with its audit-type tag.
 */
namespace OpenTelemetry.Audit.Geneva
{
    internal interface IDataTransport
    {
        void Send(string[] data, string auditType);
    }
}
