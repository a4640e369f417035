/*
 * Builds derived experiments from a parent before it is submitted. CreateChildExperiment makes one
 * child per injection group in its own subfolder, with copies of the group's method files and
 * injection paths moved into that folder. The startup and shutdown helpers make a sibling
 * experiment that keeps only one of the two instrument methods, or return null when that method is
 * blank. Each result gets the parent's base data, a new AcquisitionSettings built from the
 * parent's settings, and IsChild set to true.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Extensions;

namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    public class PreSubmitProcess : IPreSubmitProcess
    {
        private const string StartupMethodExperimentName = "StartupMethod";
        private const string ShutdownMethodExperimentName = "ShutdownMethod";

        private readonly ILogger _logger;

        public PreSubmitProcess(ILogger logger)
        {
            _logger = logger;
        }

        public IExperiment CreateChildExperiment(IExperiment experiment, string group, bool isMsSimulatorConfigured)
        {
            try
            {
                // The folder is created first because the File.Copy calls later copy method files
                // into it.
                CreateChildFolders(experiment.StorageFolder, experiment.ExperimentName, group);

                // For example, storage "D:\Data", name "Exp1" and group "G2" give
                // "D:\Data\Exp1\G2".
                string experimentPath = Path.Combine(experiment.StorageFolder, experiment.ExperimentName, group);

                Experiment newExperiment;
                if (experiment is AcqXExperiment acqXExperiment)
                {
                    newExperiment = UpdateChildExperimentData(acqXExperiment, experimentPath, group);
                }
                else
                {
                    newExperiment = new Experiment();
                }

                ExperimentHelpers.CopyExperimentBaseData(experiment, newExperiment);
                newExperiment.IsChild = true;
                newExperiment.ExperimentPath = experimentPath;
                // The child gets its own settings instance, which UpdateChildExperimentInjections
                // then edits.
                newExperiment.Settings = new AcquisitionSettings(experiment.Settings);

                // Only injections whose GroupId equals the group string are kept. Equals here is
                // ordinal and case-sensitive.
                var injectionsForThisGroup = experiment.Injections.Where(i => group.Equals(i.GroupId));
                ExperimentHelpers.CopyExperimentInjections(injectionsForThisGroup, newExperiment);
                UpdateChildExperimentInjections(newExperiment, experimentPath, isMsSimulatorConfigured);
                return newExperiment;
            }

            catch (Exception ex)
            {
                // With a null logger the error is not logged. The bare throw still rethrows with
                // the original stack trace.
                _logger?.LogError(ex, ex.Message);
                throw;
            }
        }

        public IExperiment CreateStartupMethodExperiment(AcquisitionSettings settings, IExperiment experiment)
        {
            // A null method is treated as empty, so null, empty or whitespace-only all return null
            // and no startup experiment is made.
            var startupMethod = settings.StartupInstrumentMethod ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(startupMethod))
            {
                var newExperiment = CreateMethodExperiment(experiment, StartupMethodExperimentName);
                // The shutdown method is cleared, so this experiment carries only the startup
                // method.
                newExperiment.Settings.StartupInstrumentMethod = startupMethod;
                newExperiment.Settings.ShutdownInstrumentMethod = string.Empty;
                return newExperiment;
            }

            return null;
        }

        public IExperiment CreateShutdownMethodExperiment(AcquisitionSettings settings, IExperiment experiment)
        {
            // The same rule as startup applies: a blank shutdown method yields null.
            var shutdownMethod = settings.ShutdownInstrumentMethod ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(shutdownMethod))
            {
                var newExperiment = CreateMethodExperiment(experiment, ShutdownMethodExperimentName);
                newExperiment.Settings.StartupInstrumentMethod = string.Empty;
                newExperiment.Settings.ShutdownInstrumentMethod = shutdownMethod;
                return newExperiment;
            }

            return null;
        }

        /// <summary>
        /// Unlike a group child, this experiment uses the parent experiment folder with no group
        /// subfolder, creates no folder and filters no injections.
        /// </summary>
        private IExperiment CreateMethodExperiment(IExperiment experiment, string experimentName)
        {
            // Create Startup & Shutdown Experiment
            string experimentPath = Path.Combine(experiment.StorageFolder, experiment.ExperimentName);
            Experiment newExperiment;
            if (experiment is AcqXExperiment acqXExperiment)
            {
                var newAcqXExperiment = new AcqXExperiment();
                ExperimentHelpers.CopyAcqXExperimentData(acqXExperiment, newAcqXExperiment);
                newExperiment = newAcqXExperiment;
            }
            else
            {
                newExperiment = new Experiment();
            }

            ExperimentHelpers.CopyExperimentBaseData(experiment, newExperiment);
            newExperiment.IsChild = true;
            newExperiment.ExperimentPath = experimentPath;
            // The fixed name is set after CopyExperimentBaseData, so it takes precedence over
            // whatever that copy assigned.
            newExperiment.ExperimentName = experimentName;
            newExperiment.Settings = new AcquisitionSettings(experiment.Settings);

            return newExperiment;
        }

        private void CreateChildFolders(string rootExperimentFolder, string experimentName, string groupName)
        {
            var childFolderPath = Path.Combine(rootExperimentFolder, experimentName, groupName);
            if (!Directory.Exists(childFolderPath))
            {
                Directory.CreateDirectory(childFolderPath);
            }
        }

        private static Experiment UpdateChildExperimentData(AcqXExperiment acqXExperiment, string experimentPath, string group)
        {
            // Create Child Experiment
            var newAcqXExperiment = new AcqXExperiment();
            // The indexer throws KeyNotFoundException when the group has no entry in
            // GroupParametersDictionary.
            ExperimentHelpers.CopyAcqXExperimentData(acqXExperiment, newAcqXExperiment);

            // Copy Blank Method file
            string blankMethodFileName = Path.GetFileName(acqXExperiment.GroupParametersDictionary[group].FullScanMethod);
            string blankMethodPath = Path.Combine(experimentPath, blankMethodFileName);
            // Overwrite is true, so running this again replaces the earlier copy. For example,
            // "C:\M\scan.meth" becomes "<experimentPath>\scan.meth".
            File.Copy(acqXExperiment.GroupParametersDictionary[group].FullScanMethod, blankMethodPath, true);
            newAcqXExperiment.BlankMethod = blankMethodPath;

            // Copy MS2 Method file
            string ms2MethodFileName = Path.GetFileName(acqXExperiment.GroupParametersDictionary[group].MsnTemplateMethod);
            string ms2MethodPath = Path.Combine(experimentPath, ms2MethodFileName);
            File.Copy(acqXExperiment.GroupParametersDictionary[group].MsnTemplateMethod, ms2MethodPath, true);
            newAcqXExperiment.Ms2Method = ms2MethodPath;
            newAcqXExperiment.SelectPycoTemplate = acqXExperiment.SelectPycoTemplate;
            return newAcqXExperiment;
        }

        private static void UpdateChildExperimentInjections(Experiment child, string experimentPath, bool isMsSimulatorConfigured)
        {
            // EndRowNumber counts the injections, so three injections give rows 1 to 3 and none
            // gives 1 to 0.
            child.Settings.StartRowNumber = 1;
            child.Settings.EndRowNumber = 0;
            var acqXChildExperiment = child as AcqXExperiment;
            // Only AcqX children go on. A plain Experiment child stops here with an exception,
            // which CreateChildExperiment logs and rethrows.
            if (acqXChildExperiment == null)
            {
                throw new Exception("UpdateChildExperimentInjections - child experiment is not of AcqXExperiment type");
            }

            foreach (var injection in child.Injections)
            {
                child.Settings.EndRowNumber++;
                injection.ExperimentPath = experimentPath;
                injection.PathToRawFileDirectory = experimentPath;

                // With the simulator configured, the method paths are left unchanged and no file
                // is copied.
                if (isMsSimulatorConfigured)
                {
                    // leave the instrument method pointing to the original location - 
                    // the file will NOT be copied to the child experiment folder
                }
                else
                {
                    // retrieve only filename from instrument method path name
                    var currentInstrumentMethod = injection.FullPathToInstrumentMethodFilenameWithExtension;
                    var methodFileName = Path.GetFileName(injection.FullPathToInstrumentMethodFilenameWithExtension);
                    var methodFileNameWithoutExt = Path.GetFileNameWithoutExtension(injection.FullPathToInstrumentMethodFilenameWithExtension);

                    // modify the injection instrument method path to be part of the experiment folder
                    injection.FullPathToInstrumentMethodFilenameWithExtension = Path.Combine(injection.ExperimentPath, methodFileName);
                    injection.FullPathToInstrumentMethodFilenameWithoutExtension = Path.Combine(injection.ExperimentPath, methodFileNameWithoutExt);

                    // Copy the MS2 method to the injection method location
                    if (injection.Type == "ID" && !injection.FromLegacySequenceEditor)
                    {
                        File.Copy(acqXChildExperiment.GroupParametersDictionary[injection.GroupId].MsnTemplateMethod, injection.FullPathToInstrumentMethodFilenameWithExtension, true);
                    }
                }
            }
        }
    }
}
