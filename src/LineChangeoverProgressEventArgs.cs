using System;
using System.Collections.Generic;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Types;


namespace Cyretix.As.Oib.Client.CustomExtensions
{
    /// <summary>
    /// Handler of the progress of a band-wide changeover.
    /// </summary>
    public delegate void LineChangeoverProgressEvent(object sender, LineChangeoverProgressEventArgs args);

    /// <summary>
    /// Event Args for progress of a band-wide changeover.
    /// </summary>
    public class LineChangeoverProgressEventArgs : EventArgs
    {
        /// <summary>
        /// True, if changeover on right conveyor is in progress
        /// </summary>
        public bool ChangeoverInProgressRight { get; internal set; }

        /// <summary>
        /// True, if changeover on left conveyor is in progress
        /// </summary>
        public bool ChangeoverInProgressLeft { get; internal set; }

        /// <summary>
        /// Line for which the changeover is/was running
        /// </summary>
        public Line Line { get; internal set; }

        /// <summary>
        /// A list of information about stations that the OIB has or is still expecting 
        /// during the changeover.
        /// </summary>
        public List<StationChangeoverProgress> StationProgressess { get; internal set; }

        /// <summary>
        /// Event Args for progress of a band-wide changeover.
        /// </summary>
        public LineChangeoverProgressEventArgs()
        {
            // The list always starts empty rather than null, so handlers can enumerate it without
            // a null check; entries are only added through the internal setter or the list itself.
            this.StationProgressess = new List<StationChangeoverProgress>();
        }
    }

    /// <summary>
    /// Information about progress of a changeover on one station.
    /// </summary>
    public class StationChangeoverProgress
    {
        /// <summary>
        /// Full path of the Station
        /// </summary>
        public string StationFullPath {get; internal set;}

        /// <summary>
        /// The OIB has received a NewSetupActiveReport for this station. 
        /// This indicates a changeover on this station has started. 
        /// Once this field is true it will never become false during a changeover.
        /// </summary>
        public bool GotNewSetupActiveEvent {get; internal set;}

        /// <summary>
        /// The OIB is expecting a NewSetupActiveReport for this station. 
        /// This field will be set to false if no NewSetupActiveReport
        /// has been received in time for this station.
        /// </summary>
        public bool ExpectsNewSetupActiveEvent {get; internal set;}
    }
}
