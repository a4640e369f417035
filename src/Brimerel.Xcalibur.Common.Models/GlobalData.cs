/*
 * Holds the Options instance shared through the container; it stays null until set.
 */
using Brimerel.Xcalibur.Service.Contracts.Configuration;

namespace Brimerel.Xcalibur.Common.Models
{
    public class GlobalData
    {
        public Options Options { get; set; }
    }
}
