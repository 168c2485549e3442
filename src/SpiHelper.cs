using Cyretix.As.Oib.SiplacePro.Proxy.Architecture;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using System.Linq;
using Cyretix.As.Oib.SiplacePro.Proxy.Architecture.Objects;
using www.siplace.com.OIB._2008._05.SetupCenter.Contracts.Data;

namespace Cyretix.As.Oib.Client.CustomExtensions
{
  /// <summary>
  /// Holds only static members; no instance state is kept between calls.
  /// </summary>
  public class SpiHelper
  {
    /// <summary>
    /// Identify the name of the machine the object with the ID belongs to.
    /// 
    /// The object has to be present in the context this function is called from.
    /// </summary>
    /// <param name="spiSession">Current SPI session handle.</param>
    /// <param name="stationId">Identity of an SPI station</param>
    /// <returns></returns>
    public static string GetMachineId(Session spiSession, Identity stationId)
    {
      // Returns null when no download data entry matches the station's OID, so callers must handle
      // a missing machine ID.
      return
        (from downloadData in spiSession.ProductionDataManager.LineControlData.DownloadData
         where downloadData.Key.OID == stationId.OID // Need to compare the OID and not the object itself, as there seem to be multiple instances of the same IdentityProxy
         select downloadData.Value.LastDownloadSetupData.MachineID)
        .FirstOrDefault();
    }
  }
}
