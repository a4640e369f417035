/*
 * Audit sink taking a source, a description and a message.
 */
namespace Brimerel.Xcalibur.Service.Contracts.Auditing
{
    public interface ISimpleAuditManager
    {
        void LogEventRecord(string source, string description, string message);
    }
}
