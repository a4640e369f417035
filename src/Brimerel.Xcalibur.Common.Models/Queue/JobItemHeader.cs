/*
 * Minimal job record holding the id that the run controller returns.
 */
namespace Brimerel.Xcalibur.Common.Models.Queue
{
    public class JobItemHeader
    {
        public string Id { get; set; }
    }
}
