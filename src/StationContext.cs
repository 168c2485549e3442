using System;
using System.Collections.Generic;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using Cyretix.As.Oib.SiplacePro.Proxy.Architecture;
using www.siplace.com.OIB._2008._05.SetupCenter.Contracts.Data;

namespace Cyretix.As.Oib.Client.CustomExtensions
{
    /// <summary>
    /// Per-station state held while a changeover runs; only the station is fixed at construction,
    /// the rest is filled in as reports arrive.
    /// </summary>
    internal class StationContext
    {
        public string MachineId { get; set; }
        public Station Station { get; private set; }

        /// <summary>
        /// Time when the changover started. 
        /// </summary>
        public DateTime ChangeoverStarted { get; set; }

        /// <summary>
        /// Index built by SetupHelper.GetStationSetupIndex: slot key to component OID, compared
        /// with SetupHelper.AreComponenteSetupsEqual.
        /// </summary>
        public Dictionary<string, int> SetupIndex { get; set; }

        /// <summary>
        /// True, if the setup content of this station has changed.
        /// </summary>
        public bool HasSetupContentChanged { get; set; }

        public NewSetupActiveReport LastNewSetupActiveReport { get; set; }

        public StationContext(Station station)
        {
            // Station has a private setter, so it cannot be swapped after construction.
            this.Station = station;
        }
        
    }
}
