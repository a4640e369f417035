/*
 * Runs an interactive console loop that drives the run controller resolved from the container
 * built by ServiceHost. Every experiment event is printed as its type name plus JSON, with enums
 * written as names. Each input line is split on spaces, and the first word picks a command. The
 * next words give a workflow name, a file path or a job id. Any exception from a command is caught
 * and printed so the loop keeps reading. "quit" or end of input ends the loop, and the using
 * declarations then dispose the subscription and the container.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Example;
using Brimerel.Xcalibur.Service.Module.Workflow;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

var enumsAsNames = new StringEnumConverter();
// The one-second value reaches SimulatedInstrument through ServiceHost.Build, and console logs are
// written one entry per line.
using var container = ServiceHost.Build(TimeSpan.FromSeconds(1),
    logging => logging.AddSimpleConsole(options => options.SingleLine = true), new GlobalData());
var runController = container.Resolve<IRunController>();
// Using declarations dispose in reverse order, so this subscription ends before the container is
// disposed.
using var events = container.Resolve<IExperimentRunMonitor>().ExperimentEvents
    .Subscribe(e => Console.WriteLine($"EVENT {e.GetType().Name} {JsonConvert.SerializeObject(e, enumsAsNames)}"));

Console.WriteLine("Commands: submit WORKFLOW FILE | pause|resume|stop|delete JOBID | status | jobs | experiment JOBID | quit");
string line;
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries collapses repeated spaces, so "pause   42" gives two words; a blank line
    // gives none and is skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    try
    {
        switch (words[0])
        {
            case "submit":
                // words[2] is a path to a JSON file; a missing argument throws
                // IndexOutOfRangeException, which the catch below reports.
                var json = JObject.Parse(File.ReadAllText(words[2]));
                // A top-level GroupParametersDictionary key selects AcqXExperiment, and any other
                // document becomes a plain Experiment; JObject key lookup is case-sensitive.
                IExperiment experiment = json.ContainsKey(nameof(AcqXExperiment.GroupParametersDictionary))
                    ? json.ToObject<AcqXExperiment>()
                    : json.ToObject<Experiment>();
                // words[1] is the workflow name; one submission can yield several jobs, whose ids
                // are printed space-separated.
                var jobs = runController.SubmitExperiment(words[1], experiment);
                Console.WriteLine("Submitted jobs: " + string.Join(" ", jobs.Select(j => j.Id)));
                break;
            case "pause":
                // This and the next three commands print the controller's True or False answer for
                // the job id in words[1].
                Console.WriteLine(runController.PauseExperiment(words[1]));
                break;
            case "resume":
                Console.WriteLine(runController.ResumeExperiment(words[1]));
                break;
            case "stop":
                Console.WriteLine(runController.StopExperiment(words[1]));
                break;
            case "delete":
                Console.WriteLine(runController.DeleteExperiment(words[1]));
                break;
            case "status":
                Console.WriteLine(JsonConvert.SerializeObject(runController.GetCurrentRunStatus(), enumsAsNames));
                break;
            case "jobs":
                Console.WriteLine("Jobs: " + string.Join(" ", runController.GetCurrentJobs().Select(j => j.Id)));
                break;
            case "experiment":
                Console.WriteLine(JsonConvert.SerializeObject(runController.GetExperimentByJobId(words[1]), Formatting.Indented, enumsAsNames));
                break;
            case "quit":
                // Returning from top-level code ends the program and runs the using disposals.
                return;
            default:
                Console.WriteLine("Unknown command: " + words[0]);
                break;
        }
    }
    catch (Exception ex)
    {
        // Only the message is shown, and the loop goes on with the next line.
        Console.WriteLine("Failed: " + ex.Message);
    }
}
