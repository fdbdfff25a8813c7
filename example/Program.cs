/*
 * Command-line example that queries one machine through a QueryService and prints its state and,
 * if it has one, its current job. It checks the service first. It then creates a communicator with
 * a 30-second timeout and a console logger and opens a connection for the given host, port,
 * database and SI number. It reads basic info, extended info, the id mapping, the completion state
 * and the job log in turn. Exit codes are 2 for wrong usage, 1 for a fatal or communicator error
 * and 0 otherwise.
 */
using System;
using ZalreNix;
using ZalreNix.Contracts;

/// <summary>
/// Reads one machine through a QueryService:
/// Example.exe &lt;serviceUrl&gt; &lt;host&gt; &lt;port&gt; &lt;db&gt; &lt;siNumber&gt;
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: Example.exe <serviceUrl> <host> <port> <db> <siNumber>");
            return 2;
        }

        try
        {
            CommunicatorFactory.CheckServiceAvailability(args[0]);
            // Each log line is the level in brackets followed by the library's message, filled
            // with its arguments.
            Logger logger = new Logger((level, format, arguments) => Console.WriteLine("[" + level + "] " + format, arguments));
            using (ICommunicator communicator = CommunicatorFactory.CreateCommunicator(args[0], TimeSpan.FromSeconds(30), logger))
            {
                IConnection connection = communicator.EstablishConnection(new ConnectionParameters
                {
                    HostName = args[1], PortNumber = int.Parse(args[2]), DBName = args[3], SINumber = args[4]
                });

                MachineInfo basic = connection.GetMachineBasicInfo();
                Console.WriteLine("Machine state: {0} (status '{1}')", basic.MachineState, basic.BrirariaStatus);

                // The job comes from the extended info; the tests expect the basic info to leave
                // CurrentJobInfo null.
                JobInfo job = connection.GetMachineExtendedInfo().CurrentJobInfo;
                if (job == null)
                {
                    Console.WriteLine("The machine has no current job");
                }
                else
                {
                    Console.WriteLine("Current job '{0}' ({1}): layer {2} of {3}, {4} mm layers, {5}% done, material {6}, started {7:u}, {8} left",
                        job.JobName, job.BrirariaId, job.CurrentLayer, job.TotalLayersCount, job.LayerThickness,
                        job.DegreeOfCompletion, job.MaterialName, job.JobStartTime, job.RemainingTime);
                    foreach (JobEvent jobEvent in job.Events)
                    {
                        Console.WriteLine("  event {0:u} {1} [{2}] {3}", jobEvent.TimeStamp, jobEvent.UniqueId, jobEvent.Severity, jobEvent.EventText);
                    }

                    IdMapping mapping = connection.GetCurrentJobIdMapping();
                    Console.WriteLine("Id mapping: BrirariaId {0}, MatId {1}", mapping.BrirariaId, mapping.MatId);

                    // The BrirariaId read from the extended info is the key for both the
                    // completion state and the job log requests.
                    JobCompletionState state = connection.GetJobCompletionState(job.BrirariaId);
                    Console.WriteLine("Completion state: {0}% done, layer {1}, {2} events", state.DegreeOfCompletion, state.CurrentLayer, state.Events.Count);

                    JobLog log = connection.GetJobLog(job.BrirariaId);
                    Console.WriteLine("Job log: version {0}, {1} parts", log.Version, log.Parts.Count);
                    foreach (PartInfo part in log.Parts)
                    {
                        Console.WriteLine("  part {0}: '{1}', exposure '{2}'", part.Id, part.Name, part.ExposureType);
                    }
                }

                connection.Close();
            }

            return 0;
        }
        catch (FatalException exception)
        {
            // Both error kinds carry an ErrorCode and end the program with exit code 1.
            Console.WriteLine("Fatal error {0}: {1}", exception.ErrorCode, exception.Message);
            return 1;
        }
        catch (CommunicatorException exception)
        {
            Console.WriteLine("Communicator error {0}: {1}", exception.ErrorCode, exception.Message);
            return 1;
        }
    }
}
