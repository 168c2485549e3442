using System;
using System.Collections.Generic;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using Cyretix.As.Oib.SiplacePro.Proxy.Architecture;

namespace Cyretix.As.Oib.Client.CustomExtensions
{
    /// <summary>
    /// Handler of a band-wide changeover about to start.
    /// </summary>
    public delegate void LineChangeoverEvent(object sender, LineChangeoverEventArgs args);

    /// <summary>
    /// Event Args for a band-wide changeover about to start.
    /// </summary>
    public class LineChangeoverEventArgs : EventArgs
    {
        /// <summary>
        /// Jobs of both tracks of the band
        /// </summary>
        public Line Line { get; internal set; }

        /// <summary>
        /// Machine Setup that have been updated
        /// </summary>
        public List<www.siplace.com.OIB._2008._05.SetupCenter.Contracts.Data.MachineSetup> MachineSetups { get; internal set; }

        /// <summary>
        /// New Setups of both tracks of the band
        /// </summary>
        public Setup Setup { get; internal set; }

        /// <summary>
        /// ConveyorInfo of right conveyor job
        /// </summary>
        public ConveyorInfo ConveyorInfoRight { get; internal set; }

        /// <summary>
        /// ConveyorInfo of left conveyor job
        /// </summary>
        public ConveyorInfo ConveyorInfoLeft { get; internal set; }
    }

    /// <summary>
    /// Conveyor with Job and Board information
    /// </summary>
    public class ConveyorInfo
    {
        /// <summary>
        /// Line Job Guid
        /// </summary>
        public string LineJobGuid { get; internal set; }

        /// <summary>
        /// To which Order does this job belong
        /// </summary>
        public string OrderId { get; internal set; }

        /// <summary>
        /// Current recipe 
        /// </summary>
        public Recipe Recipe { get; internal set; }

        /// <summary>
        /// Current board
        /// </summary>
        public Board Board { get; internal set; }

        /// <summary>
        /// Current Side of the board
        /// </summary>
        public Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.BoardSide BoardSide { get; internal set; }
    }
}
