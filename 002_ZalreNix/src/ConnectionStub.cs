/*
 * Stands in for a machine connection by returning fixed, in-memory results. The basic info reports
 * a building machine without a job, the extended info adds one job, and the id mapping shares that
 * job's BrirariaId. The connection parameters are accepted and discarded, nothing is opened, and
 * closing does nothing.
 */
using System;
using ZalreNix.Contracts;

namespace ZalreNix
{
    internal class ConnectionStub : IConnection
    {
        internal ConnectionStub( ConnectionParameters connectionParams )
        {
        }
        
        public MachineInfo GetMachineBasicInfo()
        {
            // The Building state paired with the status text "Exposure" is the same pair
            // ResponseValueParser maps together, so the stub data matches what parsing a real
            // reply would give.
            return new MachineInfo
            {
                MachineState = MachineState.Building,
                BrirariaStatus = "Exposure",
                CurrentJobInfo = null
            };
        }

        public MachineInfo GetMachineExtendedInfo()
        {
            return new MachineInfo
                       {
                           MachineState = MachineState.Building,
                           BrirariaStatus = "Exposure",
                           CurrentJobInfo = new JobInfo
                                                {
                                                     JobName = "testjob",
                                                     BrirariaId = @"SI123345",
                                                     TotalLayersCount = 123,
                                                     CurrentLayer = 23,
                                                     LayerThickness = 0.2f,
                                                     MaterialName = "MP1",
                                                     JobStartTime = DateTime.Parse("2015-04-04 7:34:42Z"),
                                                     RemainingTime = TimeSpan.FromMinutes(23)
                                                }
                       };
        }

        /// <summary>
        /// Uses the same BrirariaId as the extended info so the two results line up.
        /// </summary>
        public IdMapping GetCurrentJobIdMapping()
        {
			return new IdMapping
			{
				MatId = "MatId123345",
				BrirariaId = @"SI123345",
			};
        }

        /// <summary>
        /// Yields null for every id, as GetJobLog below also does; neither a completion state nor a
        /// log is simulated.
        /// </summary>
        public JobCompletionState GetJobCompletionState( string brirariaId )
        {
            return null;
        }

        public JobLog GetJobLog( string brirariaId )
        {
            return null;
        }

        public void Close()
        {
        }
    }
}
