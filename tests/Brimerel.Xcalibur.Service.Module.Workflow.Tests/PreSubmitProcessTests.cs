using System;
using System.IO;
using System.Linq;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.Workflow.Tests
{
    public sealed class PreSubmitProcessTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("xcalibur-presubmit").FullName;
        private readonly PreSubmitProcess _process = new PreSubmitProcess(null);

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private AcqXExperiment NewAcqXExperiment()
        {
            var experiment = new AcqXExperiment
            {
                ExperimentName = "AcqX",
                StorageFolder = _folder,
                Settings = new AcquisitionSettings { StartupInstrumentMethod = "startup.meth", ShutdownInstrumentMethod = " " }
            };
            foreach (var group in new[] { "A", "B" })
            {
                var fullScan = Path.Combine(_folder, $"full{group}.meth");
                var msn = Path.Combine(_folder, $"msn{group}.meth");
                File.WriteAllText(fullScan, "full scan " + group);
                File.WriteAllText(msn, "msn " + group);
                experiment.GroupParametersDictionary[group] = new GroupParameters { FullScanMethod = fullScan, MsnTemplateMethod = msn };
                foreach (var type in new[] { "ID", "QC" })
                {
                    experiment.Injections.Add(new Injection { GroupId = group, Type = type, FullPathToInstrumentMethodFilenameWithExtension = $"/methods/{type}{group}.meth" });
                }
            }

            return experiment;
        }

        [Fact]
        public void CreateChildExperiment_MakesAGroupsExperimentInItsOwnFolderWithItsMethodFiles()
        {
            var parent = NewAcqXExperiment();

            var child = (AcqXExperiment)_process.CreateChildExperiment(parent, "B", false);

            var childFolder = Path.Combine(_folder, "AcqX", "B");
            Assert.True(child.IsChild);
            Assert.Equal(childFolder, child.ExperimentPath);
            Assert.Equal("full scan B", File.ReadAllText(child.BlankMethod));
            Assert.Equal("msn B", File.ReadAllText(child.Ms2Method));
            Assert.Equal((1, 2), (child.Settings.StartRowNumber, child.Settings.EndRowNumber));
            Assert.All(child.Injections, i => Assert.Equal(childFolder, i.PathToRawFileDirectory));
            var id = child.Injections.Single(i => i.Type == "ID");
            Assert.Equal(Path.Combine(childFolder, "IDB.meth"), id.FullPathToInstrumentMethodFilenameWithExtension);
            Assert.Equal("msn B", File.ReadAllText(id.FullPathToInstrumentMethodFilenameWithExtension));
            Assert.False(File.Exists(Path.Combine(childFolder, "QCB.meth")));
            Assert.Equal("/methods/IDB.meth", parent.Injections.Single(i => i.Id == id.Id).FullPathToInstrumentMethodFilenameWithExtension);
            Assert.Equal(0, parent.Settings.EndRowNumber);
        }

        [Fact]
        public void CreateChildExperiment_WithTheMsSimulator_LeavesTheMethodsWhereTheyAre()
        {
            var child = _process.CreateChildExperiment(NewAcqXExperiment(), "A", true);

            Assert.Equal(new[] { "/methods/IDA.meth", "/methods/QCA.meth" }, child.Injections.Select(i => i.FullPathToInstrumentMethodFilenameWithExtension));
        }

        [Fact]
        public void CreateChildExperiment_RefusesAPlainExperiment()
        {
            var experiment = new Experiment { ExperimentName = "Plain", StorageFolder = _folder };
            experiment.Injections.Add(new Injection { GroupId = "A" });

            Assert.Throws<Exception>(() => _process.CreateChildExperiment(experiment, "A", false));
        }

        [Fact]
        public void MethodExperiments_CarryOnlyTheirOwnMethod_AndNoneWithoutTheSetting()
        {
            var parent = NewAcqXExperiment();

            var startup = _process.CreateStartupMethodExperiment(parent.Settings, parent);

            Assert.Equal("StartupMethod", startup.ExperimentName);
            Assert.Equal(Path.Combine(_folder, "AcqX"), startup.ExperimentPath);
            Assert.Equal(("startup.meth", string.Empty), (startup.Settings.StartupInstrumentMethod, startup.Settings.ShutdownInstrumentMethod));
            Assert.Empty(startup.Injections);
            Assert.IsType<AcqXExperiment>(startup);
            Assert.Null(_process.CreateShutdownMethodExperiment(parent.Settings, parent));
        }
    }
}
