/*
 * Experiment with group parameters keyed by string plus extra method names; the example program
 * picks this type when submitted JSON has GroupParametersDictionary.
 */
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    public class AcqXExperiment : Experiment
    {
        public IDictionary<string, GroupParameters> GroupParametersDictionary { get; set; } = new Dictionary<string, GroupParameters>();

        public string BlankMethod { get; set; }

        public string Ms2Method { get; set; }

        public string SelectPycoTemplate { get; set; }
    }
}
