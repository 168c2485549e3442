// Stand-in for the data contracts of the setup center (machine setups, setup and material
// reports) and of the board gate keeper.
using System;

namespace www.siplace.com.OIB._2008._05.SetupCenter.Contracts.Data
{
    /// <summary>
    /// The material set up on a machine, table by table.
    /// </summary>
    public class MachineSetup
    {
        public SetupTable[] Tables { get; set; }
    }

    public class SetupTable
    {
        public ComponentLocationState[] ComponentLocationStates { get; set; }
    }

    /// <summary>
    /// A packaging unit at a location of a machine.
    /// </summary>
    public class PackagingUnitLocation
    {
        public PackagingUnit PackagingUnit { get; set; }
        public ComponentLocation ComponentLocation { get; set; }
    }

    public class ComponentLocationState : PackagingUnitLocation
    {
    }

    public class PackagingUnit
    {
        public string UID { get; set; }
        public string ComponentName { get; set; }

        /// <summary>
        /// The unit spliced to this one, if any.
        /// </summary>
        public PackagingUnit SplicedPackagingUnit { get; set; }
    }

    public class ComponentLocation
    {
        public Machine Machine { get; set; }
        public int Location { get; set; }
        public int Track { get; set; }
        public int Tower { get; set; }
        public int Level { get; set; }
        public int Division { get; set; }
    }

    public class Machine
    {
        public string MachineName { get; set; }
    }

    public class NewSetupActiveReportRequest
    {
        public NewSetupActiveReport NewSetupActiveReport { get; set; }
    }

    /// <summary>
    /// A station reports that a new setup is active.
    /// </summary>
    public class NewSetupActiveReport
    {
        /// <summary>
        /// Time of the report, in UTC.
        /// </summary>
        public DateTime TimeStamp { get; set; }
        public string StationName { get; set; }
        public string SetupName { get; set; }
    }

    public class MaterialMovedReportRequest
    {
        public MaterialMovedReport MaterialMovedReport { get; set; }
    }

    public class MaterialMovedReport
    {
        public MaterialMoveData[] MaterialMovementData { get; set; }
    }

    public class MaterialMoveData
    {
        /// <summary>
        /// A <see cref="MaterialAction"/> value.
        /// </summary>
        public int Action { get; set; }
        public PackagingUnitLocation PackagingUnitLocation { get; set; }
    }

    public enum MaterialAction
    {
        Set = 1,
        Refill = 2,
        TearDown = 3,
        Consumed = 4,
        Split = 5,
        Deleted = 6,
        HardwareInserted = 7,
        HardwareRemoved = 8,
        Split2 = 9,
        SetupActivation = 10
    }
}

namespace www.siplace.com.OIB._2011._07.BoardGateKeeper.Contracts.Service
{
    public class BoardRequestData
    {
    }

    public class BoardRequestResult
    {
    }
}
