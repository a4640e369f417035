/*
 * Severity levels carried by XcsException, from Warning through Error to Fatal.
 */
namespace Brimerel.Xcalibur.Common.Models.Exceptions
{
    public enum Severity
    {
        Warning,
        Error,
        Fatal
    }
}
