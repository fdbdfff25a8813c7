/*
 * Checks the communicator stub, which needs no running service: its connection reports a building
 * machine with status Exposure, and the current job's BrirariaId matches the id mapping.
 */
using ZalreNix;
using ZalreNix.Contracts;
using Xunit;

public class CommunicatorStubTests
{
    [Fact]
    public void StubConnectionGivesABuildingMachineAndItsJob()
    {
        using (ICommunicator communicator = CommunicatorFactory.CreateCommunicatorStub())
        {
            IConnection connection = communicator.EstablishConnection(new ConnectionParameters { HostName = "localhost", DBName = "000001", SINumber = "SI0001" });

            MachineInfo basic = connection.GetMachineBasicInfo();
            Assert.Equal(MachineState.Building, basic.MachineState);
            Assert.Equal("Exposure", basic.BrirariaStatus);

            JobInfo job = connection.GetMachineExtendedInfo().CurrentJobInfo;
            // Extended info and the id mapping must agree on the current job.
            Assert.Equal(job.BrirariaId, connection.GetCurrentJobIdMapping().BrirariaId);
        }
    }
}
