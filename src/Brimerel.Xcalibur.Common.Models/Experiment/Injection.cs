/*
 * An injection record with its status, type, group, file and method paths, and flags. It also
 * keeps a runtime dictionary where error details are stored and removed under a private key.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    public class Injection : IInjection, ISupportRuntimeData
    {
        private const string ErrorDetailsKey = "errorDetails";

        /// <summary>
        /// A new Guid is made per construction; Newtonsoft overwrites it when JSON holds an Id, so
        /// a JSON round-trip copy keeps the original Id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// New injections start as Pending.
        /// </summary>
        public InjectionStatus Status { get; set; } = InjectionStatus.Pending;

        public string Type { get; set; }

        public string GroupId { get; set; }

        public string RawFileNameWithExtension { get; set; }

        public string RawFileNameWithoutExtension { get; set; }

        public string ExperimentPath { get; set; }

        public string PathToRawFileDirectory { get; set; }

        public string FullPathToInstrumentMethodFilenameWithExtension { get; set; }

        public string FullPathToInstrumentMethodFilenameWithoutExtension { get; set; }

        public bool FromLegacySequenceEditor { get; set; }

        public bool IsPostActionSynchronous { get; set; }

        public IDictionary<string, object> RuntimeData { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Sets or replaces the error text under the fixed key; RuntimeData must not be null.
        /// </summary>
        public static void SetErrorDetails(Injection injection, string errorDetails)
        {
            injection.RuntimeData[ErrorDetailsKey] = errorDetails;
        }

        /// <summary>
        /// With the default Dictionary, removing an absent key just returns false, so calling this
        /// without stored details raises no error.
        /// </summary>
        public static void DeleteErrorDetails(Injection injection)
        {
            injection.RuntimeData.Remove(ErrorDetailsKey);
        }
    }
}
