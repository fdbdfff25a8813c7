namespace ZalreNix.Contracts
{
    /// <summary>
    /// HostName and SINumber together identify the machine, so changing either one points to a
    /// different machine.
    /// </summary>
    public sealed class ConnectionParameters
    {
        /// <summary>
        /// DBSX database server host name
        /// </summary>
        public string HostName;

        /// <summary>
        /// DBSX database server port number, e.g. 11000
        /// </summary>
        public int PortNumber;

        /// <summary>
        /// Connected database name, e.g. "000001"
        /// </summary>
        public string DBName;

        /// <summary>
        /// Serial number of the machine we are connecting to, e.g. "EOSM6SC"
        /// Identifies the machine together with the <see cref="HostName"/>
        /// </summary>
        public string SINumber;
    }

    public sealed class MachineInfo
    {
        /// <summary>
        /// Unknown is the fallback when the reported status maps to no other state.
        /// </summary>
        public MachineState MachineState;
        public string BrirariaStatus;
        public JobInfo CurrentJobInfo;
    }

    public sealed class IdMapping
    {
        public string MatId;
        public string BrirariaId;
    }

    /// <summary>
    /// Unknown is last and members have no explicit values, so adding a member before it renumbers
    /// the states after it.
    /// </summary>
    public enum MachineState
    {
        Idle,
        Heating,
        Building,
        CoolingDown,
        PrintingPaused,
        UserIntervention,
        Unknown,
    }
}
