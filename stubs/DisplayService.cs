// Stand-in for the display service that shows messages to the operator at a station: it logs
// and records each message and delivers it to the station paths that it knows.
using System.Collections.Concurrent;
using System.Collections.Generic;
using Cyretix.As.Oib.DisplayService.Contracts.Data.Types;
using Cyretix.As.Oib.DisplayService.Contracts.Messages;

namespace Cyretix.As.Oib.DisplayService.Contracts.Data.Types
{
    public enum AcknowledgementType
    {
        WindowOnly
    }
}

namespace Cyretix.As.Oib.DisplayService.Contracts.Messages
{
    /// <summary>
    /// A message sent to a station.
    /// </summary>
    public class SendMessageRequest
    {
        public string StationPath { get; set; }
        public string Text { get; set; }
    }

    public class SendMessageResponse
    {
        public List<DeliveryDetail> DeliveryDetails { get; } = new List<DeliveryDetail>();
    }

    public class DeliveryDetail
    {
        public bool DeliveredSuccessfully { get; set; }
    }
}

namespace Cyretix.As.Oib.Client
{
    /// <summary>
    /// Session with the display service.
    /// </summary>
    public class DisplayServiceSession
    {
        /// <summary>
        /// Full paths of the stations that have a display.
        /// </summary>
        public HashSet<string> StationPaths { get; } = new HashSet<string>();

        /// <summary>
        /// Messages sent so far.
        /// </summary>
        public ConcurrentQueue<SendMessageRequest> Messages { get; } = new ConcurrentQueue<SendMessageRequest>();

        /// <summary>
        /// Shows the text at the station; delivered only to a known station path.
        /// </summary>
        public SendMessageResponse SendMessageByStationPath(string stationPath, string text, string title, AcknowledgementType acknowledgementType)
        {
            Log.Inf("Display service: message to '{0}': {1}", stationPath, text);
            Messages.Enqueue(new SendMessageRequest { StationPath = stationPath, Text = text });
            var response = new SendMessageResponse();
            response.DeliveryDetails.Add(new DeliveryDetail { DeliveredSuccessfully = StationPaths.Contains(stationPath) });
            return response;
        }
    }
}
