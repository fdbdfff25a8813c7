using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Microsoft.Win32;
using ZalreNix;
using ZalreNix.Contracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Hosts the QueryService stand-in with the shipped sample data on a free loopback port.
/// </summary>
public sealed class StandInService : IDisposable
{
    public readonly string Url;
    private readonly ServiceHost _host;

    public StandInService()
    {
        // Start serves metadata at this URL and the SOAP endpoint at Url/soap; the communicator is
        // given this base URL.
        Url = "http://127.0.0.1:" + FreePort() + "/QueryService";
        // The data folder is looked up beside the test assembly, so the sample database files have
        // to be in the output directory.
        _host = QueryServiceStandIn.QueryService.Start(Url, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
    }

    public void Dispose()
    {
        // Closing the host stops the service once every test of the class using this fixture has
        // run.
        _host.Close();
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// xUnit creates one StandInService before the first test of this class and disposes it after the
/// last, so all these tests share one running service.
/// </summary>
public class CommunicatorTests : IClassFixture<StandInService>
{
    /// <summary>
    /// SI numbers of the sample machines: one building with a current job, one with no job, as the
    /// assertions below show.
    /// </summary>
    private const string BuildingMachine = "SI4711";
    private const string IdleMachine = "SI4712";
    private const string JobId = "J-20261201-01";
    private readonly StandInService _service;

    public CommunicatorTests(StandInService service)
    {
        _service = service;
    }

    private IConnection Connect(ICommunicator communicator, string siNumber, string db = "000001")
    {
        return communicator.EstablishConnection(new ConnectionParameters { HostName = "localhost", PortNumber = 11000, DBName = db, SINumber = siNumber });
    }

    private ICommunicator Create(Logger logger = null)
    {
        // A 20-second timeout; the logger stays null unless a test needs the log.
        return CommunicatorFactory.CreateCommunicator(_service.Url, TimeSpan.FromSeconds(20), logger);
    }

    [Fact]
    public void CreateCommunicatorFailsFatallyForABadUrlOrNoService()
    {
        // A string that is not a URL fails with MalformedServiceURL; a URL on a free port, where
        // nothing listens, fails with ServiceDoesNotExist.
        FatalException malformed = Assert.Throws<FatalException>(() => CommunicatorFactory.CreateCommunicator("not a url", TimeSpan.FromSeconds(5)));
        Assert.Equal(FatalErrorCode.MalformedServiceURL, malformed.ErrorCode);

        FatalException missing = Assert.Throws<FatalException>(() => CommunicatorFactory.CreateCommunicator("http://127.0.0.1:" + StandInService.FreePort() + "/QueryService", TimeSpan.FromSeconds(5)));
        Assert.Equal(FatalErrorCode.ServiceDoesNotExist, missing.ErrorCode);
    }

    [Fact]
    public void CreateCommunicatorTimesOutWhenTheServiceStalls()
    {
        // This listener lets the OS backlog complete TCP connections but never accepts or answers
        // them, so a request to it hangs until the client's timeout.
        TcpListener stalled = new TcpListener(IPAddress.Loopback, 0);
        stalled.Start();
        try
        {
            string url = "http://127.0.0.1:" + ((IPEndPoint)stalled.LocalEndpoint).Port + "/QueryService";
            DateTime start = DateTime.UtcNow;
            CommunicatorException error = Assert.Throws<CommunicatorException>(() => CommunicatorFactory.CreateCommunicator(url, TimeSpan.FromSeconds(2)));
            Assert.Equal(CommunicatorErrorCode.OperationTimeout, error.ErrorCode);
            // With a 2-second timeout the call has to give up well within 10 seconds; on failure
            // the message shows the time actually taken.
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(10), "took " + (DateTime.UtcNow - start));
        }
        finally
        {
            stalled.Stop();
        }
    }

    [Fact]
    public void CheckServiceAvailabilityPassesForTheService()
    {
        // Passes when no exception is thrown.
        CommunicatorFactory.CheckServiceAvailability(_service.Url);
    }

    [Fact]
    public void EstablishConnectionRefusesAnEmptySiNumber()
    {
        using (ICommunicator communicator = Create())
        {
            Assert.Throws<ArgumentException>(() => Connect(communicator, ""));
        }
    }

    [Fact]
    public void GetMachineBasicInfoGivesTheStatus()
    {
        using (ICommunicator communicator = Create())
        {
            // Basic info gives the status text and machine state but leaves CurrentJobInfo null,
            // even though this machine is building.
            MachineInfo info = Connect(communicator, BuildingMachine).GetMachineBasicInfo();
            Assert.Equal("Exposure", info.BrirariaStatus);
            Assert.Equal(MachineState.Building, info.MachineState);
            Assert.Null(info.CurrentJobInfo);
        }
    }

    [Fact]
    public void GetMachineExtendedInfoGivesTheJobAndItsEvents()
    {
        using (ICommunicator communicator = Create())
        {
            JobInfo job = Connect(communicator, BuildingMachine).GetMachineExtendedInfo().CurrentJobInfo;
            Assert.Equal("bracket_batch_12", job.JobName);
            Assert.Equal(JobId, job.BrirariaId);
            Assert.Equal(1250, job.TotalLayersCount);
            Assert.Equal(437, job.CurrentLayer);
            Assert.Equal(0.04f, job.LayerThickness);
            Assert.Equal(34.96f, job.DegreeOfCompletion);
            Assert.Equal("Ti64", job.MaterialName);
            // With a host-to-UTC difference of 0 the start time reads as 07:34:42 UTC; compare the
            // -2 case at the end.
            Assert.Equal(new DateTime(2026, 12, 1, 7, 34, 42, DateTimeKind.Utc), job.JobStartTime);
            Assert.Equal(new TimeSpan(5, 42, 10), job.RemainingTime);
            // The second event uses JobEventIds.Interrupt as both its id and its text.
            Assert.Equal(new[] { "10-30001", JobEventIds.Interrupt }, job.Events.Select(e => e.UniqueId));
            Assert.Equal(new[] { "Job started", JobEventIds.Interrupt }, job.Events.Select(e => e.EventText));

            // The idle machine has no current job, which gives null rather than an error.
            Assert.Null(Connect(communicator, IdleMachine).GetMachineExtendedInfo().CurrentJobInfo);
        }
    }

    [Fact]
    public void GetCurrentJobIdMappingTakesTheMatIdFromThePartName()
    {
        using (ICommunicator communicator = Create())
        {
            IdMapping mapping = Connect(communicator, BuildingMachine).GetCurrentJobIdMapping();
            Assert.Equal(JobId, mapping.BrirariaId);
            Assert.Equal("MAT-20261201-7", mapping.MatId);
        }
    }

    [Fact]
    public void GetJobCompletionStateAndJobLogOfTheCurrentJob()
    {
        using (ICommunicator communicator = Create())
        {
            IConnection connection = Connect(communicator, BuildingMachine);
            JobCompletionState state = connection.GetJobCompletionState(JobId);
            Assert.Equal(34.96f, state.DegreeOfCompletion);
            Assert.Equal(437, state.CurrentLayer);
            // Two events, the same count as the job events in the extended info.
            Assert.Equal(2, state.Events.Count);

            JobLog log = connection.GetJobLog(JobId);
            Assert.Equal("3.8.112", log.Version);
            Assert.Equal(JobId, log.JobInfo.BrirariaId);
            // ZHeight is compared as text, so its exact formatting in the data file matters.
            Assert.Equal("4.04", log.JobInfo.Events[1].ZHeight);
            Assert.Equal(new[] { "1", "2", "3" }, log.Parts.Select(p => p.Id));
            Assert.Equal("bracket_b", log.Parts[1].Name);
            Assert.Equal("Marker", log.Parts[2].ExposureType);
        }
    }

    [Fact]
    public void AnUnknownDatabaseGivesTheServicesReason()
    {
        using (ICommunicator communicator = Create())
        {
            CommunicatorException error = Assert.Throws<CommunicatorException>(() => Connect(communicator, BuildingMachine, "999999").GetMachineBasicInfo());
            Assert.Equal(CommunicatorErrorCode.ResponseError, error.ErrorCode);
            Assert.Equal("Unknown database: 999999", error.Message);
        }
    }

    [Fact]
    public void AClosedConnectionRefusesRequests()
    {
        using (ICommunicator communicator = Create())
        {
            IConnection connection = Connect(communicator, BuildingMachine);
            connection.Close();
            // After Close the connection refuses further requests with ConnectionClosed, while the
            // communicator itself is still open.
            CommunicatorException error = Assert.Throws<CommunicatorException>(() => connection.GetMachineBasicInfo());
            Assert.Equal(CommunicatorErrorCode.ConnectionClosed, error.ErrorCode);
        }
    }

    [Fact]
    public void LoggerWritesRequestBodiesOnlyWithExtendedLogging()
    {
        Version version = typeof(Logger).Assembly.GetName().Version;
        // Extended logging is switched by an ExtendedLogging value under HKLM in a key named for
        // the library's major.minor version, e.g. ending in BRIRARIA\1.2 for an assembly version
        // 1.2.x; writing there needs administrator rights.
        string keyName = @"Software\Nordeno\BuildProcessors\BRIRARIA\" + version.Major + "." + version.Minor;
        // Without the value set, no request bodies ("Sending request" lines) are logged.
        Assert.DoesNotContain(LogOfOneRequest(), line => line.StartsWith("Sending request"));

        // The topmost key that the test makes, removed again at the end.
        string made = null;
        // Walks up the key path, dropping its last part each turn, while the key is missing, so
        // made ends as the highest missing key. If only the first two parts exist, made is the
        // path down to the third part; if keyName already exists, made stays null.
        for (string name = keyName; name != null && Registry.LocalMachine.OpenSubKey(name) == null;
             name = name.Contains("\\") ? name.Substring(0, name.LastIndexOf('\\')) : null)
        {
            made = name;
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
        {
            // 1 turns extended logging on; SetValue stores an int as a DWORD.
            key.SetValue("ExtendedLogging", 1);
        }
        try
        {
            List<string> lines = LogOfOneRequest();
            // With the value set, both the connection step and the request body naming the queried
            // machine's status are logged.
            Assert.Contains(lines, line => line.StartsWith("Establishing connection"));
            Assert.Contains(lines, line => line.StartsWith("Sending request") && line.Contains("Machine(" + BuildingMachine + ").Status"));
        }
        finally
        {
            // If the key was already there, only the value is removed and the existing keys stay;
            // otherwise the whole subtree the test made is deleted.
            if (made == null)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    key.DeleteValue("ExtendedLogging");
                }
            }
            else
            {
                Registry.LocalMachine.DeleteSubKeyTree(made);
            }
        }
    }

    private List<string> LogOfOneRequest()
    {
        List<string> lines = new List<string>();
        // The log level is ignored; each message is formatted with its arguments and collected in
        // order.
        using (ICommunicator communicator = Create(new Logger((level, format, args) => lines.Add(string.Format(format, args)))))
        {
            Connect(communicator, BuildingMachine).GetMachineBasicInfo();
        }
        return lines;
    }

    [Fact]
    public void DifferenceFromHostToUtcShiftsTheJobStartTime()
    {
        // The difference is a static, process-wide setting, so it is reset in finally to keep
        // other tests from reading shifted times.
        ResponseParserParams.SetDifferenceFromHostToUTC(-2);
        try
        {
            using (ICommunicator communicator = Create())
            {
                JobInfo job = Connect(communicator, BuildingMachine).GetMachineExtendedInfo().CurrentJobInfo;
                // -2 turns the 07:34:42 seen with no offset into 05:34:42 UTC, so the difference
                // in hours is added to the parsed host time.
                Assert.Equal(new DateTime(2026, 12, 1, 5, 34, 42, DateTimeKind.Utc), job.JobStartTime);
            }
        }
        finally
        {
            ResponseParserParams.SetDifferenceFromHostToUTC(0);
        }
    }
}
