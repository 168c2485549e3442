// Stand-in for the object server that holds the line, its setups, recipes, boards and
// production schedules, and the last download to each station. The caller puts the objects in;
// the session answers them by full path.
using System;
using System.Collections.Generic;
using System.Linq;
using Cyretix.As.Oib.SiplacePro.Proxy.Architecture.Objects;
using Cyretix.As.Oib.SiplacePro.Proxy.Types;

namespace Cyretix.As.Oib.SiplacePro.Proxy.Types
{
    /// <summary>
    /// How much of an object the object server loads.
    /// </summary>
    public enum ObjectServerType
    {
        Line,
        Recipe,
        ProductionSchedule,
        OnlyMachineData
    }
}

namespace Cyretix.As.Oib.SiplacePro.Proxy.Architecture.Objects
{
    /// <summary>
    /// Identity of an object server object.
    /// </summary>
    public class Identity
    {
        public int OID { get; set; }
        public string Name { get; set; }
    }
}

namespace Cyretix.As.Oib.SiplacePro.Proxy.Architecture.Collections
{
    /// <summary>
    /// Keyed collection of the object server.
    /// </summary>
    public class DictionaryProxy<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public List<TValue> ValueList
        {
            get { return Values.ToList(); }
        }
    }

    /// <summary>
    /// Indexed collection of the object server.
    /// </summary>
    public class ListProxy<T> : List<T>
    {
        public List<T> Values
        {
            get { return this; }
        }
    }
}

namespace Cyretix.As.Oib.SiplacePro.Proxy.Architecture
{
    /// <summary>
    /// Session with the object server.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Objects of the server by full path.
        /// </summary>
        public Dictionary<string, object> Objects { get; } = new Dictionary<string, object>();

        public ProductionDataManager ProductionDataManager { get; } = new ProductionDataManager();

        /// <summary>
        /// Answers the object held under the path, else null.
        /// </summary>
        public object GetObject(string fullPath, ObjectServerType objectServerType)
        {
            object result;
            return fullPath != null && Objects.TryGetValue(fullPath, out result) ? result : null;
        }
    }

    public class ProductionDataManager
    {
        public LineControlData LineControlData { get; } = new LineControlData();
    }

    public class LineControlData
    {
        /// <summary>
        /// Last downloads by station identity.
        /// </summary>
        public Dictionary<Identity, DownloadData> DownloadData { get; } = new Dictionary<Identity, DownloadData>();
    }

    /// <summary>
    /// Last setup download and last recipe download of each conveyor (1 right, 2 left) of a station.
    /// </summary>
    public class DownloadData
    {
        public DownloadSetupData LastDownloadSetupData { get; set; }
        public DownloadRecipeData LastDownloadRecipeData1 { get; set; }
        public DownloadRecipeData LastDownloadRecipeData2 { get; set; }
    }

    public class DownloadSetupData
    {
        public string MachineID { get; set; }
        public DateTime DownloadTimeStamp { get; set; }
    }

    public class DownloadRecipeData
    {
        public DateTime DownloadTimeStamp { get; set; }
        public string RecipeDisplayPath { get; set; }
        public string ProductionScheduleDisplayName { get; set; }
        public int ProductionScheduleElementID { get; set; }
        public string LineJobGUID { get; set; }
    }
}

namespace Cyretix.As.Oib.SiplacePro.Proxy.Business.Types
{
    public enum BoardSide
    {
        Top,
        Bottom
    }

    public enum FeederSpecies
    {
        Bulk,
        Tape,
        Linear,
        Tray,
        MatrixTray
    }

    /// <summary>
    /// Kind of a location of a station.
    /// </summary>
    public enum Location
    {
        Front,
        Rear,
        Table1,
        Pipette
    }
}

namespace Cyretix.As.Oib.SiplacePro.Proxy.Business.Mathematics
{
    // Holds no type that the extensions call; this keeps the namespace that SetupHelper imports.
    internal static class NamespaceAnchor
    {
    }
}

namespace Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects
{
    using Cyretix.As.Oib.SiplacePro.Proxy.Architecture.Collections;
    using Cyretix.As.Oib.SiplacePro.Proxy.Business.Types;
    using BoardSideType = Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.BoardSide;

    public class Line
    {
        public int OID { get; set; }
        public ListProxy<StationInLine> StationInLines { get; } = new ListProxy<StationInLine>();
    }

    public class StationInLine
    {
        public int OID { get; set; }
        public Station Station { get; set; }
    }

    public class Station
    {
        public int OID { get; set; }
        public string Name { get; set; }
        public string FullPath { get; set; }

        /// <summary>
        /// A new identity object on each call, as the server hands out several for one station.
        /// </summary>
        public Identity Identity
        {
            get { return new Identity { OID = OID, Name = Name }; }
        }
    }

    public class Setup
    {
        public string FullPath { get; set; }
        public Line Line { get; set; }
        public DictionaryProxy<StationInLine, StationSetup> StationSetups { get; } = new DictionaryProxy<StationInLine, StationSetup>();
    }

    public class StationSetup
    {
        public int OID { get; set; }
        public Station Station { get; set; }
        public DictionaryProxy<MachineLocation, StationLocation> StationLocations { get; } = new DictionaryProxy<MachineLocation, StationLocation>();
    }

    /// <summary>
    /// A location of a station's machine: its kind and the machine's number for it.
    /// </summary>
    public class MachineLocation
    {
        public Location LocationType { get; set; }
        public int MCLocationID { get; set; }
    }

    public class StationLocation
    {
        public MachineLocation Location { get; set; }
        public Table Table { get; set; }
    }

    public class Table
    {
        public DictionaryProxy<int, TrackArea> TrackAreas { get; } = new DictionaryProxy<int, TrackArea>();
    }

    public class TrackArea
    {
        public int StartTrack { get; set; }
        public Feeder Feeder { get; set; }
    }

    public interface IFeederType
    {
        FeederSpecies Species { get; }
    }

    public abstract class Feeder
    {
        public abstract IFeederType IFeederType { get; }
    }

    /// <summary>
    /// A feeder of the given type.
    /// </summary>
    public abstract class Feeder<TFeederType> : Feeder where TFeederType : IFeederType, new()
    {
        public TFeederType Type { get; set; } = new TFeederType();

        public override IFeederType IFeederType
        {
            get { return Type; }
        }
    }

    public class BulkFeederType : IFeederType
    {
        public FeederSpecies Species
        {
            get { return FeederSpecies.Bulk; }
        }
    }

    public class BulkFeeder : Feeder<BulkFeederType>
    {
    }

    public class TapeFeederType : IFeederType
    {
        public FeederSpecies Species
        {
            get { return FeederSpecies.Tape; }
        }

        public List<TapeFixedReserve> TapeFixedReserves { get; } = new List<TapeFixedReserve>();
    }

    public class TapeFixedReserve
    {
    }

    public class TapeReserve
    {
        public Component Component { get; set; }
    }

    public class TapeFeeder : Feeder<TapeFeederType>
    {
        public Dictionary<TapeFixedReserve, TapeReserve> TapeReserves { get; } = new Dictionary<TapeFixedReserve, TapeReserve>();
    }

    public class LinearFeederType : IFeederType
    {
        public FeederSpecies Species
        {
            get { return FeederSpecies.Linear; }
        }

        public List<LinearFixedReserve> LinearFixedReserves { get; } = new List<LinearFixedReserve>();
    }

    public class LinearFixedReserve
    {
    }

    public class LinearReserve
    {
        public Component Component { get; set; }
    }

    public class LinearFeeder : Feeder<LinearFeederType>
    {
        public Dictionary<LinearFixedReserve, LinearReserve> LinearReserves { get; } = new Dictionary<LinearFixedReserve, LinearReserve>();
    }

    public class TrayFeederType : IFeederType
    {
        public FeederSpecies Species
        {
            get { return FeederSpecies.Tray; }
        }
    }

    public class TrayReserve
    {
        public Component Component { get; set; }
    }

    public class TrayCarrier
    {
        public List<TrayReserve> TrayReserves { get; } = new List<TrayReserve>();
    }

    public class TrayFeeder : Feeder<TrayFeederType>
    {
        public List<TrayCarrier> Carriers { get; } = new List<TrayCarrier>();
    }

    public class MatrixTrayFeederType : IFeederType
    {
        public FeederSpecies Species
        {
            get { return FeederSpecies.MatrixTray; }
        }
    }

    public class MatrixTrayFeeder : Feeder<MatrixTrayFeederType>
    {
        public List<TrayCarrier> Tower1Carriers { get; } = new List<TrayCarrier>();
        public List<TrayCarrier> Tower2Carriers { get; } = new List<TrayCarrier>();
    }

    public class Component
    {
        public int OID { get; set; }
        public string Name { get; set; }
        public bool Omit { get; set; }
    }

    public class ProductionSchedule
    {
        public List<ProductionScheduleElement> ProductionScheduleElements { get; } = new List<ProductionScheduleElement>();
    }

    public class ProductionScheduleElement
    {
        public int ID { get; set; }
        public Recipe Recipe { get; set; }
        public string OrderID { get; set; }
    }

    public class Recipe
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public Setup Setup { get; set; }
        public ListProxy<BoardElement> BoardElements { get; } = new ListProxy<BoardElement>();
        public ListProxy<BoardElement> Board2Elements { get; } = new ListProxy<BoardElement>();
    }

    public class BoardElement
    {
        public Board Board { get; set; }
        public BoardSideType BoardSideProduced { get; set; }
    }

    public class Board
    {
        public string FullPath { get; set; }
        public BoardSide TopSide { get; set; }
        public BoardSide BottomSide { get; set; }

        public BoardSide GetBoardSide(BoardSideType side)
        {
            return side == BoardSideType.Top ? TopSide : BottomSide;
        }
    }

    public class BarcodeFiducial
    {
        public bool Omit { get; set; }
    }

    public class BoardSide
    {
        public string Name { get; set; }
        public bool Omit { get; set; }
        public PlacementList PlacementList { get; set; }
        public DictionaryProxy<string, PanelMatrix> ChildPanels { get; } = new DictionaryProxy<string, PanelMatrix>();
        public BarcodeFiducial BarcodeFiducial { get; set; }
    }

    public class Panel
    {
        public PlacementList PlacementList { get; set; }
        public DictionaryProxy<string, PanelMatrix> ChildPanels { get; } = new DictionaryProxy<string, PanelMatrix>();
        public BarcodeFiducial BarcodeFiducial { get; set; }
    }

    /// <summary>
    /// Rows by columns of one panel; each position has a name, held by row * Columns + column.
    /// </summary>
    public class PanelMatrix
    {
        public Panel Panel { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public List<string> OmittedPanels { get; } = new List<string>();
        public DictionaryProxy<int, string> PanelNames { get; } = new DictionaryProxy<int, string>();

        public string GetName(int row, int column)
        {
            return PanelNames[row * Columns + column];
        }
    }

    public class PlacementList
    {
        public DictionaryProxy<string, ComponentPlacement> ComponentPlacements { get; } = new DictionaryProxy<string, ComponentPlacement>();
    }

    public class ComponentShape
    {
    }

    public class ComponentPlacement
    {
        public Component Component { get; set; }
        public ComponentShape ComponentShape { get; set; }
        public bool Omit { get; set; }
        public string RefDesignator { get; set; }
    }
}
