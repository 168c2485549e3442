// Stand-in for the line-control client program that creates the extensions: its connection
// objects to the servers, the event containers it fills from them, its log and dispose helper.
// The real client is not part of this repository; these classes only let the extensions run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyretix.As.Oib.SiplacePro.Proxy.Architecture;
using Cyretix.As.Oib.SiplacePro.Proxy.Architecture.Objects;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using www.siplace.com.OIB._2008._05.SetupCenter.Contracts.Data;

namespace Cyretix.As.Oib.Client
{
    /// <summary>
    /// The client program's settings that the extensions read.
    /// </summary>
    public class OibClient
    {
        /// <summary>
        /// Full path of the line the client works for.
        /// </summary>
        public string LineFullPath { get; set; }
    }

    /// <summary>
    /// Connection to the object server.
    /// </summary>
    public class OibSpiAccess
    {
        public Session Session { get; set; } = new Session();
    }

    /// <summary>
    /// Connection to the line control server.
    /// </summary>
    public class OibLineControlAccess
    {
        public LineControlSession LineControlSession { get; set; } = new LineControlSession();
    }

    /// <summary>
    /// Connection to the display service.
    /// </summary>
    public class OibDisplayServiceAccess
    {
        public DisplayServiceSession DisplayServiceSession { get; set; } = new DisplayServiceSession();
    }

    /// <summary>
    /// Events of the object server that the client passes on.
    /// </summary>
    public class OibSpiEvents
    {
        /// <summary>
        /// A recipe was downloaded to a station.
        /// </summary>
        public event EventHandler<RecipeSecifiedForStationEventArgs> RecipeSecifiedForStation;

        /// <summary>
        /// Delivers a download as the object server would.
        /// </summary>
        public void RaiseRecipeSecifiedForStation(RecipeSecifiedForStationEventArgs args)
        {
            RecipeSecifiedForStation?.Invoke(this, args);
        }
    }

    /// <summary>
    /// A recipe download to one conveyor of a station.
    /// </summary>
    public class RecipeSecifiedForStationEventArgs : EventArgs
    {
        public DateTime DownloadTime { get; set; }
        public bool IsRightLane { get; set; }
        public Identity StationIdentity { get; set; }
        public ProductionScheduleElement ProductionScheduleElement { get; set; }
        public string ProductionScheduleDisplayName { get; set; }
        public string RecipeFullName { get; set; }
        public string LineJobGuid { get; set; }
        public string StationDataGuid { get; set; }
    }

    /// <summary>
    /// Connection to the setup center.
    /// </summary>
    public class OibSetupCenterAccess
    {
        /// <summary>
        /// Actual setup of each machine, by machine ID, as the setup center holds it.
        /// </summary>
        public Dictionary<string, MachineSetup> ActualSetups { get; } = new Dictionary<string, MachineSetup>();

        /// <summary>
        /// Answers a fresh copy of the machine's setup, as a service reply would be; null for an
        /// unknown machine.
        /// </summary>
        public MachineSetup GetReducedActualSetup(string machineId)
        {
            MachineSetup setup;
            if (machineId == null || !ActualSetups.TryGetValue(machineId, out setup))
            {
                return null;
            }

            return new MachineSetup
            {
                Tables = setup.Tables?.Select(table => table == null ? null : new SetupTable
                {
                    ComponentLocationStates = table.ComponentLocationStates?.ToArray()
                }).ToArray()
            };
        }
    }

    /// <summary>
    /// Events of the setup center that the client passes on.
    /// </summary>
    public class OibSetupCenterEvents
    {
        public event EventHandler<NewSetupActiveEventArgs> NewSetupActive;
        public event EventHandler<MaterialMovedEventArgs> MaterialMoved;

        /// <summary>
        /// Names of the components whose reports the client is asked to pass on.
        /// </summary>
        public Dictionary<string, int> ComponentFilterByName { get; set; }

        /// <summary>
        /// Delivers a New Setup Active report as the setup center would.
        /// </summary>
        public void RaiseNewSetupActive(NewSetupActiveEventArgs args)
        {
            NewSetupActive?.Invoke(this, args);
        }

        /// <summary>
        /// Delivers a Material Moved report as the setup center would.
        /// </summary>
        public void RaiseMaterialMoved(MaterialMovedEventArgs args)
        {
            MaterialMoved?.Invoke(this, args);
        }
    }

    public class NewSetupActiveEventArgs : EventArgs
    {
        public NewSetupActiveReportRequest NewSetupActiveReportRequest { get; set; }
    }

    public class MaterialMovedEventArgs : EventArgs
    {
        public MaterialMovedReportRequest MaterialMovedReportRequest { get; set; }
    }

    /// <summary>
    /// The client's log: writes each entry to the console and appends it to Log/Client.log beside
    /// the assembly, creating that folder.
    /// </summary>
    public static class Log
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// The client's log folder, beside the assembly.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "Log");

        public static void Dbg(string format, params object[] args)
        {
            Write("DBG", format, args);
        }

        public static void Inf(string format, params object[] args)
        {
            Write("INF", format, args);
        }

        public static void Wrn(string format, params object[] args)
        {
            Write("WRN", format, args);
        }

        public static void Err(string format, params object[] args)
        {
            Write("ERR", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            string text;
            try
            {
                text = string.Format(format, args);
            }
            catch (FormatException)
            {
                text = format;
            }

            if (args != null && args.Length > 0 && args[args.Length - 1] is Exception exception)
            {
                text += Environment.NewLine + exception;
            }

            string entry = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
            lock (Sync)
            {
                Console.WriteLine(entry);
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "Client.log"), entry + Environment.NewLine);
            }
        }
    }

    public static class DisposeHelper
    {
        /// <summary>
        /// Disposes the object if there is one.
        /// </summary>
        public static void Free(IDisposable disposable)
        {
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }
}
