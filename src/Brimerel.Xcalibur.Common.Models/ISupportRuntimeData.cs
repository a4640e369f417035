/*
 * Marks types that carry a mutable string-keyed dictionary of runtime values.
 */
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models
{
    public interface ISupportRuntimeData
    {
        IDictionary<string, object> RuntimeData { get; }
    }
}
