// Stand-in for the line control server: the line status that the caller puts in, and the
// station stops that it is asked for, logged and recorded.
using System.Collections.Concurrent;
using System.Collections.Generic;
using Cyretix.As.Oib.SiplacePro.LineControl.Contracts.Data;
using Cyretix.As.Oib.SiplacePro.LineControl.Contracts.Messages;

namespace Cyretix.As.Oib.SiplacePro.LineControl.Contracts.Data
{
    /// <summary>
    /// Status of a line: one entry a station.
    /// </summary>
    public class LineControlLineStatus
    {
        public List<LineControlStationStatus> LineControlStationStati { get; } = new List<LineControlStationStatus>();
    }

    public class LineControlStationStatus
    {
        public ConveyorStatus RightConveyorStatus { get; set; }
        public ConveyorStatus LeftConveyorStatus { get; set; }
    }

    public class ConveyorStatus
    {
        /// <summary>
        /// Recipe active on the conveyor; empty when none is.
        /// </summary>
        public string RecipeName { get; set; }
    }
}

namespace Cyretix.As.Oib.SiplacePro.LineControl.Contracts.Messages
{
    /// <summary>
    /// A request to stop a station.
    /// </summary>
    public class ExternalStopOperationRequest
    {
        public int StationOID { get; set; }
        public string Reason { get; set; }
    }
}

namespace Cyretix.As.Oib.Client
{
    /// <summary>
    /// Session with the line control server.
    /// </summary>
    public class LineControlSession
    {
        /// <summary>
        /// Status of each line, by line OID, with the stations in their order in the line.
        /// </summary>
        public Dictionary<int, LineControlLineStatus> LineStati { get; } = new Dictionary<int, LineControlLineStatus>();

        /// <summary>
        /// Stops requested so far.
        /// </summary>
        public ConcurrentQueue<ExternalStopOperationRequest> Stops { get; } = new ConcurrentQueue<ExternalStopOperationRequest>();

        /// <summary>
        /// Answers the status of the line holding only the entry of the station at that position
        /// of the line; null for an unknown line.
        /// </summary>
        public LineControlLineStatus GetLineStatusForStationOID(int lineOid, int station)
        {
            LineControlLineStatus lineStatus;
            if (!LineStati.TryGetValue(lineOid, out lineStatus))
            {
                return null;
            }

            var result = new LineControlLineStatus();
            if (station >= 0 && station < lineStatus.LineControlStationStati.Count)
            {
                result.LineControlStationStati.Add(lineStatus.LineControlStationStati[station]);
            }

            return result;
        }

        /// <summary>
        /// Stops the station.
        /// </summary>
        public void ExternalStopOperation_OID(int stationOid, string reason)
        {
            Log.Wrn("Line control: station with OID '{0}' stopped: {1}", stationOid, reason);
            Stops.Enqueue(new ExternalStopOperationRequest { StationOID = stationOid, Reason = reason });
        }
    }
}
