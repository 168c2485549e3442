/*
 * Watches one placement line for recipe downloads, decides when the resulting changeover has
 * finished on every station, then builds and publishes a snapshot of the line's production data
 * and writes CSV logs of the material and recipe setup. The constructor builds a context for each
 * station, holding its machine id and the component setup index of the currently active recipes,
 * and subscribes to download, new-setup-active and material-moved events. A download event records
 * the pending download for its conveyor. A five-second timer then compares the new recipes' setup
 * indexes with the stored ones, waits for a new-setup-active report from each station whose setup
 * changed, and warns if this hangs; once every station is ready it calls GetLineProductionData and
 * raises LineChangeover. That method also replaces the component-to-reference-designator map and
 * the material log path, which the material-moved handler needs before it appends rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Cyretix.As.Oib.SiplacePro.LineControl.Contracts.Data;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using www.siplace.com.OIB._2008._05.SetupCenter.Contracts.Data;
using Component = Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects.Component;
using BoardSideType = Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.BoardSide;
using FeederSpecies = Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.FeederSpecies;
using Location = Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.Location;
using ObjectServerType = Cyretix.As.Oib.SiplacePro.Proxy.Types.ObjectServerType;
using Panel = Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects.Panel;

namespace Cyretix.As.Oib.Client.CustomExtensions
{
    /// <summary>
    /// Notifies the services of preparation of line changeovers
    /// and collects data for cleaning, inspection, etc..
    /// </summary>
    public class ChangeoverManager : IDisposable
    {
        /// <summary>
        /// Retention limit for the CSV logs. Before new logs are written, the oldest Material and
        /// Recipe files are deleted until fewer than this many of each prefix remain. The loop
        /// stops at 49 files, so with the new file added at most 50 of each kind exist afterwards.
        /// </summary>
        private const int ChangeoverMaxFilesHistory = 50;

        /// <summary>
        /// The access and event objects come from the caller. Dispose does not free them; it only
        /// detaches the three handlers attached in the constructor.
        /// </summary>
        private readonly OibSpiAccess _oibSpiAccess;
        private readonly OibLineControlAccess _oibLineControlAccess;
        private readonly OibSpiEvents _oibSpiEvents;
        private readonly OibSetupCenterAccess _oibSetupCenterAccess;
        private readonly OibSetupCenterEvents _oibSetupCenterEvents;
        /// <summary>
        /// Resolved once in the constructor from the given full path. The order of its
        /// StationInLines defines the station index passed to GetActiveRecipes and to the line
        /// status query, and station 0 is the one GetCurrentLineProductionData reads.
        /// </summary>
        private readonly Line _line;

        /// <summary>
        /// Line job GUID of the last download accepted on each conveyor. A download event that
        /// carries the same GUID as the stored one is ignored, so each job starts at most one
        /// changeover per conveyor.
        /// </summary>
        private string _currentLineJobGuidRight;
        private string _currentLineJobGuidLeft;

        /// <summary>
        /// Context for each station of the line, keyed by station OID. The timer, the production
        /// data builder and the progress event look stations up here.
        /// </summary>
        private readonly Dictionary<int, StationContext> _stationContexts = new Dictionary<int, StationContext>();
        /// <summary>
        /// The same context objects keyed by station full path. New-setup-active reports identify
        /// their station by name, so they are matched through this dictionary.
        /// </summary>
        private readonly Dictionary<string, StationContext> _stationContextsByName = new Dictionary<string, StationContext>(); 

        /// <summary>
        /// Time the latest accepted download arrived. If only one conveyor has a pending download,
        /// the timer waits 20 seconds from this time for the other conveyor before it analyses the
        /// setups.
        /// </summary>
        private DateTime _lastDownloadStart = new DateTime(); 
        /// <summary>
        /// Starts at construction time. The repeat interval is measured from this value, so the
        /// first hang-up notification cannot come earlier than one repeat interval after startup.
        /// </summary>
        private DateTime _lastDownloadHangupNotified = DateTime.Now;
        
        private readonly OperatorNotificationManager _notificationManager;
        /// <summary>
        /// Calls OnTimer every five seconds, starting five seconds after construction, on
        /// thread-pool threads. Ticks can therefore overlap, which _inProgress handles.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Download that started the changeover still in progress on each conveyor, or null if
        /// none. OnTimer clears the ones it handled once every station has reported.
        /// </summary>
        private RecipeSecifiedForStationEventArgs _recipeSecifiedForStationEventArgsInProgressRight;
        /// <summary>
        /// Left-conveyor counterpart of the right field above. Either field can be set alone; the
        /// timer treats a changeover as pending while at least one of them is non-null.
        /// </summary>
        private RecipeSecifiedForStationEventArgs _recipeSecifiedForStationEventArgsInProgressLeft;
        /// <summary>
        /// Set to false by every accepted download and to true once the timer has compared the
        /// setup indexes for the pending downloads. While it is true, the timer only checks whether
        /// the stations have reported.
        /// </summary>
        private bool _setupAnalysisDone;

        /// <summary>
        /// Time that may pass after the latest changeover start of a still-waiting station before a
        /// hang-up notification is sent. The setting below it is the minimum gap between two
        /// notifications. Both values come from appSettings and default to 120 seconds.
        /// </summary>
        private readonly TimeSpan _changeoverIncompleteWarningTimespan;
        private readonly TimeSpan _changeoverIncompleteRepeatWarningTimespan;
        
        /// <summary>
        /// Raised on the timer thread with the full production data once every station is ready.
        /// The data is built only when this event has a subscriber.
        /// </summary>
        public event LineChangeoverEvent LineChangeover;
        /// <summary>
        /// Raised after each accepted download and after each timer tick that finds a pending
        /// changeover. It reports which conveyors are changing over and what each station expects
        /// and has received.
        /// </summary>
        public event LineChangeoverProgressEvent LineChangeoverProgressEvent;

        /// <summary>
        /// Maps a component name to the set of reference designators that place it; the int values
        /// are always 0. It stays null until the first GetLineProductionData, and material moves
        /// are not logged while it is null.
        /// </summary>
        private Dictionary<string, Dictionary<string, int>> _lastChangeoverComponentNameRefMap = null;
        /// <summary>
        /// Path of the current Material CSV file. It stays empty until the first
        /// GetLineProductionData, and later material moves are appended to this file.
        /// </summary>
        private string _lastChangeoverFilePath = string.Empty;

        private const string MaterialFilePrefix = "Material";
        private const string RecipeFilePrefix = "Recipe";
        private const string CsvFileExtension = ".csv";
        /// <summary>
        /// Formatted with a "yyyyMMdd HHmmss" timestamp, which gives names such as
        /// Material_&lt;date&gt; &lt;time&gt;.csv. The shared prefix is also what the cleanup
        /// search pattern matches.
        /// </summary>
        private const string ChangeoverDumpFileName = MaterialFilePrefix + "_{0}" + CsvFileExtension;
        private const string RecipeDumpFileName = RecipeFilePrefix + "_{0}" + CsvFileExtension;

        /// <summary>
        /// Serialises the appends to the log files between the material-moved handler on the event
        /// thread and GetLineProductionData on the timer or caller thread.
        /// </summary>
        private object _fileLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeoverManager" /> class.
        /// </summary>
        /// <param name="oibSpiAccess">OI-B OIB SPI access object.</param>
        /// <param name="oibSpiEvents">OI-B SPI event callback container.</param>
        /// <param name="oibSetupCenterAccess">OI-B Setup Center access object.</param>
        /// <param name="oibSetupCenterEvents">OI-B Setup Center event callback container.</param>
        /// <param name="oibLineControlAccess">OI-B Setup Center Line Control Access object.</param>
        /// <param name="operatorNotificationManager">Manager to inform on detected changeovers.</param>
        /// <param name="linieFullPath">Full path of the line to monitor.</param>
        /// <exception cref="System.ApplicationException">Failed to initialize Download Manager: Line '{0}' does not exisit in SIPLACE Pro.</exception>
        public ChangeoverManager(OibSpiAccess oibSpiAccess, OibSpiEvents oibSpiEvents, OibSetupCenterAccess oibSetupCenterAccess, OibSetupCenterEvents oibSetupCenterEvents, OibLineControlAccess oibLineControlAccess, OperatorNotificationManager operatorNotificationManager, string linieFullPath)
        {
            // Every argument is required. A null argument throws before any field is set, any
            // event is subscribed or the timer is started.
            if ( oibSpiAccess == null)
            { 
                throw new ArgumentNullException("oibSpiAccess");
            }
            if (oibSpiEvents == null)
            {
                throw new ArgumentNullException("oibSpiEvents");
            }
            if (oibLineControlAccess == null)
            {
                throw new ArgumentNullException("oibLineControlAccess");
            }
            if (oibSetupCenterAccess == null)
            { 
                throw new ArgumentNullException("oibSetupCenterAccess");
            }
            if (oibSetupCenterEvents == null)
            {
                throw new ArgumentNullException("oibSetupCenterEvents");
            }
            if (operatorNotificationManager == null)
            {
                throw new ArgumentNullException("operatorNotificationManager");
            }
            if (linieFullPath == null)
            {
                throw new ArgumentNullException("linieFullPath");
            }
            _oibSpiAccess = oibSpiAccess;
            _oibSpiEvents = oibSpiEvents;
            _oibLineControlAccess = oibLineControlAccess;
            _oibSetupCenterAccess = oibSetupCenterAccess;
            _oibSetupCenterEvents = oibSetupCenterEvents;
            _notificationManager = operatorNotificationManager;
            _recipeSecifiedForStationEventArgsInProgressRight = null;

            // A path that does not resolve to a Line object in the SPI session fails construction,
            // because every later step reads stations from _line.
            _line = _oibSpiAccess.Session.GetObject(linieFullPath, ObjectServerType.Line) as Line;
            if (_line == null)
            {
                throw new ApplicationException(string.Format("Failed to initialize Download Manager: Line '{0}' does not exisit in SIPLACE Pro", linieFullPath));
            }

            // Each setting is read separately. Any exception, whether from a missing key or from a
            // value that is not an int, falls back to 120 seconds, and the fallback is logged.
            var reader = new System.Configuration.AppSettingsReader();
            try
            {
                _changeoverIncompleteWarningTimespan = TimeSpan.FromSeconds((int)reader.GetValue("Cyretix.As.Oib.Client.Extensions.ChangeoverIncompleteWarningSeconds", typeof (int)));
            }
            catch (Exception)
            {
                Log.Inf("Setting 'Cyretix.As.Oib.Client.Extensions.ChangeoverIncompleteWarningSeconds' does not exist in the app.config file. Using default 120 seconds.");
                _changeoverIncompleteWarningTimespan = TimeSpan.FromSeconds(120);
            }
            try
            {
                _changeoverIncompleteRepeatWarningTimespan = TimeSpan.FromSeconds((int)reader.GetValue("Cyretix.As.Oib.Client.Extensions.ChangeoverIncompleteRepeatWarningSeconds", typeof (int)));
            }
            catch (Exception)
            {
                Log.Inf("Setting 'Cyretix.As.Oib.Client.Extensions.ChangeoverIncompleteRepeatWarningSeconds' does not exist in the app.config file. Using default 120 seconds.");
                _changeoverIncompleteRepeatWarningTimespan = TimeSpan.FromSeconds(120);
            }

            //We use the active recipe in the current line status, not in the station status, 
            //  as he contains the current recipe for BOTH lanes. We check in the loop if the recipe is active
            //  for this station. This is independet form the concrete devices in the line. 
            //We do not use LineControlSession.GetActiveProductionScheduleNameForStationID 
            //  since we need the full missing packaging unit information
            Dictionary<int, Dictionary<string, int>> recipeStationSetupIndexes = null;
            // Starts at -1 and is incremented at the top of the loop, so the first station gets 0.
            // This matches the index into StationInLines that GetActiveRecipes uses.
            int lineStationNumber = -1;

            foreach (var sil in _line.StationInLines)
            {
                lineStationNumber++;

                //Get the station context object
                var context = new StationContext(sil.Station);
                // Add throws on a duplicate OID or full path, which would abort construction. Each
                // station therefore needs a unique OID and path.
                _stationContexts.Add(sil.Station.OID, context);
                _stationContextsByName.Add(sil.Station.FullPath, context);

                //Get the device index for this station (we save it later in the 
                //local storage since we cannot retrieve it from the station at a later moment
                //(the station might be dead).
                string machineid = SpiHelper.GetMachineId(oibSpiAccess.Session, sil.Station.Identity);
                // The machine id is kept in the context so the reduced actual setup can still be
                // queried later. A station with no machine id fails the whole construction.
                if (machineid == null)
                {
                    throw new ApplicationException(string.Format("No download has happend for station '{0}' yet so there is no machine ID available. Please specify a recipe to the line and try again.", sil.Station.FullPath));
                }
                
                context.MachineId = machineid;

                //We use the station OID key for a dictionary since we need it quite often.
                var recipes = GetActiveRecipes(lineStationNumber);
                // The indexes are recomputed only when a recipe is found. Because the variable
                // lives outside the loop, a station without an active recipe looks itself up in
                // the indexes left by an earlier station's recipes.
                if (recipes[0] != null || recipes[1] != null)
                {
                    recipeStationSetupIndexes = SetupHelper.GetStationSetupIndexesFromRecipe(recipes);
                }

                Dictionary<string, int> indexDict;
                // A station that has no entry in the indexes keeps the SetupIndex its context was
                // created with, and it is not set here.
                if (recipeStationSetupIndexes != null && recipeStationSetupIndexes.TryGetValue(sil.Station.OID, out indexDict))
                {
                    context.SetupIndex = indexDict;
                }
            }

            //We listen additionally for station downloads - like a "recipe change" event
            _oibSpiEvents.RecipeSecifiedForStation += OibSpiEventsRecipeSecifiedForStation;
            // The handlers are attached and the timer is started only after every context exists,
            // so no handler runs against partly filled dictionaries.
            _oibSetupCenterEvents.NewSetupActive += OibSetupCenterEventsNewSetupActive;
            _oibSetupCenterEvents.MaterialMoved += OibSetupCenterEventsMaterialMoved;

            //We go to checking mode: check changed components on all stations with the given setup?
            _timer = new Timer(OnTimer, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

            Log.Inf("Changeover Manager initialized.");
        }

        /// <summary>
        /// Builds one row of the material CSV: time, reason, machine, location, track, tower, level
        /// and division, then component, reference designators and UID, and finally two splice
        /// columns. For a reel spliced to one further reel the row ends "...,UID1,UID2,-". The
        /// method needs _lastChangeoverComponentNameRefMap to be set, because GetRefdes reads it.
        /// </summary>
        private string CreateLogEntry(string reason, PackagingUnitLocation packagingUnitLocation)
        {
            PackagingUnit packagingUnit = packagingUnitLocation.PackagingUnit;
            ComponentLocation componentLocation = packagingUnitLocation.ComponentLocation;
            string uid = packagingUnit.UID;
            string partname = packagingUnit.ComponentName;
            string refdes = GetRefdes(partname);
            // A component with no reference designator in the current product's placement data
            // gets a placeholder text instead of an empty column.
            if (string.IsNullOrEmpty(refdes))
            {
                refdes = "[Component does not exist in product]";
            }
            string line = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},",
                                           DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"),
                                           reason,
                                           componentLocation.Machine.MachineName,
                                           componentLocation.Location,
                                           componentLocation.Track,
                                           componentLocation.Tower,
                                           componentLocation.Level,
                                           componentLocation.Division);
            line += string.Format("{0},{1},{2},", partname, refdes, uid);

            // Follows at most two splice links. A deeper chain is not written; the column count
            // always stays at the 13 of the header.
            PackagingUnit spliceUnit = packagingUnit.SplicedPackagingUnit;
            if (spliceUnit == null)
                line += "-,-";
            else
            {
                line += string.Format("{0},", spliceUnit.UID);
                if (spliceUnit.SplicedPackagingUnit == null)
                    line += "-";
                else
                    line += string.Format(spliceUnit.SplicedPackagingUnit.UID);
            }
            return line;
        }

        /// <summary>
        /// Handles the material moved event of the setup center and appends
        /// the reported material movements to the current material log file.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="MaterialMovedEventArgs" /> instance containing the event data.</param>
        private void OibSetupCenterEventsMaterialMoved(object sender, MaterialMovedEventArgs args)
        {
            // The whole handler runs inside a try, so any failure is logged and never reaches the
            // event source.
            try
            {
                // Material moves are ignored until a changeover has produced both a log file path
                // and a component map.
                if (string.IsNullOrEmpty(_lastChangeoverFilePath))
                {
                    Log.Inf("OibSetupCenterEventsMaterialMoved does not log material movement, due to IsNullOrEmpty(_lastChangeoverFilePath).");
                    return;
                }
                if (_lastChangeoverComponentNameRefMap == null)
                {
                    Log.Inf("OibSetupCenterEventsMaterialMoved does not log material movement, due to _lastChangeoverComponentNameRefMap == null.");
                    return;
                }
                if (args == null || args.MaterialMovedReportRequest == null || args.MaterialMovedReportRequest.MaterialMovedReport == null || args.MaterialMovedReportRequest.MaterialMovedReport.MaterialMovementData == null)
                {
                    Log.Inf("OibSetupCenterEventsMaterialMoved does not log material movement, due to args.MaterialMovedReportRequest.MaterialMovedReport.MaterialMovementData == null.");
                    return;
                }
                // All rows of one report are built before the lock is taken, so only the file
                // append is serialised.
                string content = string.Empty;
                foreach (MaterialMoveData materialMoveData in args.MaterialMovedReportRequest.MaterialMovedReport.MaterialMovementData)
                {
                    // Entries that lack a location, a component location or a packaging unit are
                    // skipped without a log entry.
                    if (materialMoveData == null || materialMoveData.PackagingUnitLocation == null || materialMoveData.PackagingUnitLocation.ComponentLocation == null ||
                            materialMoveData.PackagingUnitLocation.PackagingUnit == null)
                        continue;
                    string eventReason;
                    // Action is an int that is compared with the MaterialAction values. An
                    // unmatched code is still logged, with its number in the reason column.
                    switch (materialMoveData.Action)
                    {
                        case (int)MaterialAction.Set:
                            eventReason = "Set";
                            break;
                        case (int)MaterialAction.Refill:
                            eventReason = "Refill";
                            break;
                        case (int)MaterialAction.TearDown:
                            eventReason = "Tear Down";
                            break;
                        case (int)MaterialAction.Consumed:
                            eventReason = "Consumed";
                            break;
                        case (int)MaterialAction.Split:
                            eventReason = "Split (5)";
                            break;
                        case (int)MaterialAction.Deleted:
                            eventReason = "Deleted";
                            break;
                        case (int)MaterialAction.HardwareInserted:
                            eventReason = "HW inserted";
                            break;
                        case (int)MaterialAction.HardwareRemoved:
                            eventReason = "HW removed";
                            break;
                        case (int)MaterialAction.Split2:
                            eventReason = "Split (9)";
                            break;
                        case (int)MaterialAction.SetupActivation:
                            eventReason = "Activation";
                            break;
                        default:
                            eventReason = string.Format("(unknown event:{0})", materialMoveData.Action);
                            break;
                    }
                    content = content + CreateLogEntry(eventReason, materialMoveData.PackagingUnitLocation) + Environment.NewLine;
                }
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_fileLock, ref lockTaken);
                    // The path is checked again after the lock is acquired. The early return still
                    // runs the finally block, which releases the lock.
                    if (string.IsNullOrEmpty(_lastChangeoverFilePath))
                    {
                        Log.Inf("OibSetupCenterEventsMaterialMoved does not write material movement, due to IsNullOrEmpty(_lastChangeoverFilePath).");
                        return;
                    }
                    else
                    {
                        // AppendAllText creates the file if it does not exist yet, so a move
                        // logged before any content gives a file without a header.
                        File.AppendAllText(_lastChangeoverFilePath, content);
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_fileLock);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Err("Changeover Manager: Error logging material moved event: {0}.", ex.Message, ex);
            }
        }

        /// <summary>
        ///     Handles the new setup active event of the setup center and remembers
        ///     the report at the context of the reporting station.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="NewSetupActiveEventArgs" /> instance containing the event data.</param>
        private void OibSetupCenterEventsNewSetupActive(object sender, NewSetupActiveEventArgs args)
        {
            // Keeps only the latest report for each station of this line; reports from stations of
            // other lines are ignored. The timer compares the report's timestamp with the
            // station's ChangeoverStarted. A report with missing parts throws inside the try and
            // is logged.
            try
            {
                Log.Inf("Changeover Manager: New Setup Active Event: {0} {1} {2}.", args.NewSetupActiveReportRequest.NewSetupActiveReport.TimeStamp.ToLocalTime().ToString("HH:mm:ss.ffff"), args.NewSetupActiveReportRequest.NewSetupActiveReport.StationName, args.NewSetupActiveReportRequest.NewSetupActiveReport.SetupName);
                StationContext stationContext;
                if (!_stationContextsByName.TryGetValue(args.NewSetupActiveReportRequest.NewSetupActiveReport.StationName, out stationContext))
                {
                    return;
                }
                stationContext.LastNewSetupActiveReport = args.NewSetupActiveReportRequest.NewSetupActiveReport;
            }
            catch (Exception ex)
            {
                Log.Err("Changeover Manager: Error handling new setup active event: {0}.", ex.Message, ex);
            }
        }

        /// <summary>
        /// Handles the new setup specified event to act on changed download for this setup if required
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="RecipeSecifiedForStationEventArgs"/> instance containing the event data.</param>
        private void OibSpiEventsRecipeSecifiedForStation(object sender, RecipeSecifiedForStationEventArgs args)
        {
            try
            {
                Log.Inf("Changeover Manager: Download Event: {0} {1} {2} {3} {4} {5}.", args.DownloadTime.ToString("HH:mm:ss.ffff"), args.IsRightLane, args.StationIdentity.Name, args.ProductionScheduleElement.Recipe.Name, args.LineJobGuid, args.StationDataGuid);

                //Only downloads to stations of the monitored line are of interest.
                bool lockTaken = false;
                try
                {
                    // The SPI session object is used as the monitor, and the line check and state
                    // updates below happen while it is held.
                    Monitor.Enter(_oibSpiAccess.Session, ref lockTaken);
                    // Downloads to stations that are not on the monitored line are ignored.
                    if (_line.StationInLines.All(sil => sil.Station.OID != args.StationIdentity.OID))
                        return;

                    // Each conveyor keeps its own job GUID. A download for a new job replaces any
                    // pending download on that conveyor.
                    if (args.IsRightLane)
                    {
                        if (_currentLineJobGuidRight == args.LineJobGuid)
                            return;
                        _currentLineJobGuidRight = args.LineJobGuid;
                        _recipeSecifiedForStationEventArgsInProgressRight = args;
                        Log.Inf("Changeover Manager: Starting changeover on right conveyor.");
                    }
                    else
                    {
                        if (_currentLineJobGuidLeft == args.LineJobGuid)
                            return;
                        _currentLineJobGuidLeft = args.LineJobGuid;
                        _recipeSecifiedForStationEventArgsInProgressLeft = args;
                        Log.Inf("Changeover Manager: Starting changeover on left conveyor.");
                    }
                    // Any accepted download restarts the analysis, so the timer recomputes the
                    // setups including this lane and waits up to 20 seconds from now for the other
                    // lane.
                    _lastDownloadStart = DateTime.Now;
                    _setupAnalysisDone = false;
                    // The progress event is raised on the event thread while the session monitor
                    // is still held.
                    OnChangeoverStateChanged();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_oibSpiAccess.Session);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Err("Changeover Manager: Error creating data for changeover event: {0}.", ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets the two active on two conveyors active recipes.
        /// Fill missing lanes with null.
        /// </summary>
        /// <param name="stationIndex">Index of the current station.</param>
        /// <returns>Both recipes for the two serive lanes, ready to analyse at.</returns>
        private Recipe[] GetActiveRecipes(int stationIndex)
        {
            // Slot 0 holds the right conveyor and slot 1 the left. A slot stays null when the line
            // status shows no recipe name for that conveyor, when there is no recipe download, or
            // when the recipe download is too far from the setup download.
            var result = new Recipe[2];
            // Queried for the given station index. Only the first station status in the result is
            // inspected.
            LineControlLineStatus lineStatus = _oibLineControlAccess.LineControlSession.GetLineStatusForStationOID(_line.OID, stationIndex);
            if (lineStatus != null && lineStatus.LineControlStationStati.Count > 0)
            {
                // The download data is the first entry whose key matches this station's OID. With
                // no match, both slots stay null and a warning is logged.
                var downloadData = _oibSpiAccess.Session.ProductionDataManager.LineControlData.DownloadData.Where(downloadData => downloadData.Key.OID == _line.StationInLines[stationIndex].Station.OID).Select(downloadData => downloadData.Value).FirstOrDefault();
                if (downloadData != null)
                {
                    if (lineStatus.LineControlStationStati[0].RightConveyorStatus != null && !string.IsNullOrEmpty(lineStatus.LineControlStationStati[0].RightConveyorStatus.RecipeName))
                    {
                        if (downloadData.LastDownloadRecipeData1 != null)
                        {
                            // A recipe counts only if its download time is within 10 seconds of
                            // the last setup download, in either direction. For example, a recipe
                            // downloaded 5 s after the setup is accepted, while one downloaded 15
                            // s before gives |-15| > 10 and is ignored.
                            TimeSpan difference = downloadData.LastDownloadRecipeData1.DownloadTimeStamp.Subtract(downloadData.LastDownloadSetupData.DownloadTimeStamp);
                            if (Math.Abs(difference.TotalSeconds) <= 10)
                            {
                                // The recipe is resolved by display path. If the object is not a
                                // Recipe, the cast yields null.
                                result[0] = _oibSpiAccess.Session.GetObject(downloadData.LastDownloadRecipeData1.RecipeDisplayPath, ObjectServerType.Recipe) as Recipe;
                            }
                            else
                            {
                                Log.Inf("GetActiveRecipes: Ignoring download for station with OID='{0}'/right conveyor as the last download recipe is more than 10 seconds older that the last downloaded setup ({1}).", _line.StationInLines[stationIndex].Station.OID, difference);
                            }
                        }
                    }
                    else
                    {
                        Log.Inf("GetActiveRecipes: No recipe name for right conveyor for station with OID='{0}'.", _line.StationInLines[stationIndex].Station.OID);
                    }
                    if (lineStatus.LineControlStationStati[0].LeftConveyorStatus != null && !string.IsNullOrEmpty(lineStatus.LineControlStationStati[0].LeftConveyorStatus.RecipeName))
                    {
                        if (downloadData.LastDownloadRecipeData2 != null)
                        {
                            TimeSpan difference = downloadData.LastDownloadRecipeData2.DownloadTimeStamp.Subtract(downloadData.LastDownloadSetupData.DownloadTimeStamp);
                            if (Math.Abs(difference.TotalSeconds) <= 10)
                            {
                                result[1] = _oibSpiAccess.Session.GetObject(downloadData.LastDownloadRecipeData2.RecipeDisplayPath, ObjectServerType.Recipe) as Recipe;
                            }
                            else
                            {
                                Log.Inf("GetActiveRecipes: Ignoring download for station with OID='{0}'/left conveyor as the last download recipe is more than 10 seconds older that the last downloaded setup ({1}).", _line.StationInLines[stationIndex].Station.OID, difference);
                            }
                        }
                    }
                    else
                    {
                        Log.Inf("GetActiveRecipes: No recipe name for left conveyor for station with OID='{0}'.", _line.StationInLines[stationIndex].Station.OID);
                    }
                }
                else
                {
                    Log.Wrn("GetActiveRecipes failed: Session.ProductionDataManager returned no valid downloadData for station with OID='{0}'.", _line.StationInLines[stationIndex].Station.OID);
                }
            }
            else
            {
                Log.Wrn("GetActiveRecipes failed: LineControlSession.GetLineStatusForStationOID returned no data for line with OID='{0}'.", _line.OID);
            }
            Log.Inf("GetActiveRecipes result: right conveyor: {0} left conveyor: {1}", result[0] == null ? "-" : result[0].FullPath, result[1] == null ? "-" : result[1].FullPath);
            return result;
        }

        /// <summary>
        /// Rebuilds the line production data on demand from the stored last downloads instead of
        /// from events, reading only the status and download data of the first station. It returns
        /// null when there is no status, no download or no usable lane. Because it calls
        /// GetLineProductionData, each successful call also replaces the component map and starts
        /// new Material and Recipe log files.
        /// </summary>
        public LineChangeoverEventArgs GetCurrentLineProductionData()
        {
            Log.Inf("Entering GetCurrentLineProductionData");
            try
            {
                var args = new List<RecipeSecifiedForStationEventArgs>();

                // Station index 0 is used. Each conveyor's recipe is read from that station's
                // status.
                LineControlLineStatus lineStatus = _oibLineControlAccess.LineControlSession.GetLineStatusForStationOID(_line.OID, 0);
                if (lineStatus == null || lineStatus.LineControlStationStati.Count == 0)
                {
                    return null;
                }

                //We assume a single line has only one downlaod data at all:
                var downloadData = _oibSpiAccess.Session.ProductionDataManager.LineControlData.DownloadData.Where(downloadData => downloadData.Key.OID == _line.StationInLines[0].Station.OID).Select(downloadData => downloadData.Value).FirstOrDefault();
                if (downloadData == null)
                {
                    Log.Inf("Changeover Manager was asked for the current line production data and returned null since there was never a download to this line.");
                    return null;
                }
                else
                {
                    if (lineStatus.LineControlStationStati[0].RightConveyorStatus != null && !string.IsNullOrEmpty(lineStatus.LineControlStationStati[0].RightConveyorStatus.RecipeName))
                    {
                        // Unlike GetActiveRecipes, this only requires that the setup download is
                        // not more than 10 s later than the recipe download. A setup at t with a
                        // recipe at t+60 passes, because t <= t+70. A setup at t+20 with a recipe
                        // at t fails, and the lane is skipped without a log entry.
                        if (downloadData.LastDownloadRecipeData1 != null && downloadData.LastDownloadSetupData.DownloadTimeStamp <= downloadData.LastDownloadRecipeData1.DownloadTimeStamp.AddSeconds(10))
                        {
                            // The schedule is resolved by its display name, and the active element
                            // is the one whose ID matches the stored element ID. Either lookup
                            // failing skips the lane and logs an error.
                            var productionSchedule = _oibSpiAccess.Session.GetObject(downloadData.LastDownloadRecipeData1.ProductionScheduleDisplayName, ObjectServerType.ProductionSchedule) as ProductionSchedule;
                            if (productionSchedule != null)
                            {
                                ProductionScheduleElement productionScheduleElement = null;
                                foreach (var elem in productionSchedule.ProductionScheduleElements)
                                {
                                    if (elem.ID == downloadData.LastDownloadRecipeData1.ProductionScheduleElementID)
                                    {
                                        productionScheduleElement = elem;
                                        break;
                                    }
                                }

                                if (productionScheduleElement != null)
                                {
                                    // The synthetic event args carry the first station's identity.
                                    // They are consumed by GetLineProductionData exactly like args
                                    // from a real download event.
                                    var newArgs = new RecipeSecifiedForStationEventArgs
                                    {
                                        ProductionScheduleDisplayName = downloadData.LastDownloadRecipeData1.ProductionScheduleDisplayName,
                                        ProductionScheduleElement = productionScheduleElement,
                                        RecipeFullName = downloadData.LastDownloadRecipeData1.RecipeDisplayPath,
                                        StationIdentity = _line.StationInLines[0].Station.Identity,
                                        DownloadTime = downloadData.LastDownloadRecipeData1.DownloadTimeStamp,
                                        IsRightLane = true,
                                        LineJobGuid = downloadData.LastDownloadRecipeData1.LineJobGUID
                                    };
                                    args.Add(newArgs);
                                }
                                else
                                {
                                    Log.Err("Changeover Manager: Failed to load active production schedule entry.");
                                }
                            }
                            else
                            {
                                Log.Err("Changeover Manager: Failed to load production schedule.");
                            }
                        }
                    }
                    else
                    {
                        Log.Inf("Changeover Manager: No recipe active on the right conveyor.");
                    }

                    if (lineStatus.LineControlStationStati[0].LeftConveyorStatus != null && !string.IsNullOrEmpty(lineStatus.LineControlStationStati[0].LeftConveyorStatus.RecipeName))
                    {
                        if (downloadData.LastDownloadRecipeData2 != null && downloadData.LastDownloadSetupData.DownloadTimeStamp <= downloadData.LastDownloadRecipeData2.DownloadTimeStamp.AddSeconds(10))
                        {
                            var productionSchedule = _oibSpiAccess.Session.GetObject(downloadData.LastDownloadRecipeData2.ProductionScheduleDisplayName, ObjectServerType.ProductionSchedule) as ProductionSchedule;
                            if (productionSchedule != null)
                            {
                                ProductionScheduleElement productionScheduleElement = null;
                                foreach (var elem in productionSchedule.ProductionScheduleElements)
                                {
                                    if (elem.ID == downloadData.LastDownloadRecipeData2.ProductionScheduleElementID)
                                    {
                                        productionScheduleElement = elem;
                                        break;
                                    }
                                }

                                if (productionScheduleElement != null)
                                {
                                    var newArgs = new RecipeSecifiedForStationEventArgs
                                    {
                                        ProductionScheduleDisplayName = downloadData.LastDownloadRecipeData2.ProductionScheduleDisplayName,
                                        ProductionScheduleElement = productionScheduleElement,
                                        RecipeFullName = downloadData.LastDownloadRecipeData2.RecipeDisplayPath,
                                        StationIdentity = _line.StationInLines[0].Station.Identity,
                                        DownloadTime = downloadData.LastDownloadRecipeData2.DownloadTimeStamp,
                                        IsRightLane = false,
                                        LineJobGuid = downloadData.LastDownloadRecipeData2.LineJobGUID
                                    };
                                    args.Add(newArgs);
                                }
                                else
                                {
                                    Log.Err("Changeover Manager: Failed to load active production schedule entry.");
                                }
                            }
                            else
                            {
                                Log.Err("Changeover Manager: Failed to load production schedule.");
                            }
                        }
                    }
                    else
                    {
                        Log.Inf("Changeover Manager: No recipe active on the left conveyor.");
                    }

                    // With no usable lane, null is returned before any log file is written.
                    if (args.Count == 0)
                    {
                        return null;
                    }
                    LineChangeoverEventArgs result = GetLineProductionData(args);
                    Log.Inf("Changeover Manager: Successfully returned the current line production data.");
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Err("Failed to return the current line production data: " + ex.Message, ex);
                // Unlike the event handlers, this method logs the exception and then rethrows it
                // to the caller.
                throw;
            }
        }

        #region Changeover Logic

        /// <summary>
        /// Set inside the lock for the duration of a tick. A tick that starts while another one
        /// runs sees it set and returns instead of waiting for the lock.
        /// </summary>
        private bool _inProgress;

        /// <summary>
        /// Called when the revision check timer fires.
        /// </summary>
        private void OnTimer(object context)
        {
            // The flag is read before the lock is taken, so an overlapping tick usually returns at
            // once. The lock still keeps two ticks from running the body together.
            if (_inProgress)
                return;

            lock (this)
            {
                _inProgress = true;
                try
                {
                    //In detail we have three changeover states: nothing in progress, waiting for a finished changeover at one or more stations and link creation.
                    if (_recipeSecifiedForStationEventArgsInProgressRight == null && _recipeSecifiedForStationEventArgsInProgressLeft == null)
                        return;

                    if (!_setupAnalysisDone)
                    {
                        Log.Inf("Changeover Manager: Changeover in progress - Setup analysis to be done.");

                        // The setups are analysed once both lanes have pending downloads, or once
                        // 20 seconds have passed since the latest download. For example, with only
                        // a right download at T, the first tick after T+20 s analyses the right
                        // recipe alone.
                        if ((_recipeSecifiedForStationEventArgsInProgressRight != null && _recipeSecifiedForStationEventArgsInProgressLeft != null) || DateTime.Now.Subtract(_lastDownloadStart) > TimeSpan.FromSeconds(20))
                        {
                            Log.Inf("Changeover Manager: Changeover in progress - Setup analysis in progress...");
                            var recipes = new Recipe[2];
                            if (_recipeSecifiedForStationEventArgsInProgressRight != null)
                            {
                                recipes[0] = _recipeSecifiedForStationEventArgsInProgressRight.ProductionScheduleElement.Recipe;
                            }
                            if (_recipeSecifiedForStationEventArgsInProgressLeft != null)
                            {
                                recipes[1] = _recipeSecifiedForStationEventArgsInProgressLeft.ProductionScheduleElement.Recipe;
                            }

                            // Setup indexes for each station are computed from both lane recipes
                            // together; a lane without a pending download contributes null.
                            var recipeStationSetupIndexes = SetupHelper.GetStationSetupIndexesFromRecipe(recipes);
                            // The right recipe is used if present, otherwise the left. Its setup's
                            // line supplies the stations that are walked.
                            var someRecipe = recipes[0] ?? recipes[1];

                            //We just take some recipe to obtain the setup (since they both work on the same line right now)
                            foreach (var sil in someRecipe.Setup.Line.StationInLines)
                            {
                                StationContext stationContext;
                                if (!_stationContexts.TryGetValue(sil.Station.OID, out stationContext))
                                {
                                    Log.Err("Station of download does not exist in setup.");
                                    continue;
                                }

                                // The changeover start is the left download time when a left
                                // download is pending, otherwise the right download time. Stations
                                // are later judged against this time.
                                stationContext.ChangeoverStarted = _recipeSecifiedForStationEventArgsInProgressLeft != null ? _recipeSecifiedForStationEventArgsInProgressLeft.DownloadTime : _recipeSecifiedForStationEventArgsInProgressRight.DownloadTime;
                                Dictionary<string, int> recipeSetupIndex;
                                // A station that has no entry leaves recipeSetupIndex null before
                                // the comparison.
                                recipeStationSetupIndexes.TryGetValue(sil.Station.OID, out recipeSetupIndex);
                                // A station whose component setup changed must send a
                                // new-setup-active report. Its stored index is replaced, so the
                                // next changeover compares against the new setup.
                                if (!SetupHelper.AreComponenteSetupsEqual(stationContext.SetupIndex, recipeSetupIndex))
                                {
                                    Log.Inf("Station setup for station '{0}' has changed and a New Setup Active event from setup center is now expected.", sil.Station.FullPath);
                                    stationContext.HasSetupContentChanged = true;
                                    stationContext.SetupIndex = recipeSetupIndex;
                                }
                                else
                                {
                                    stationContext.HasSetupContentChanged = false;
                                }
                            }
                            _setupAnalysisDone = true;
                         }
   
                    }

                    //Check the required changeover events have happend with all stations
                    if (_setupAnalysisDone)
                    {
                        //Have we got all required signals to start comparing?
                        var allReceived = true;
                        // The latest ChangeoverStarted among waiting stations. The hang-up
                        // warning counts from that time.
                        var latestMissingSignal = DateTime.MinValue;

                        // A station is ready if its setup did not change, or if it has a
                        // new-setup-active report that is recent enough. Any station still waiting
                        // blocks the changeover event.
                        foreach (var stationContext in _stationContexts.Values)
                        {
                            var newSetupTimestamp = DateTime.MinValue;
                            if (stationContext.LastNewSetupActiveReport != null)
                            {
                                newSetupTimestamp = stationContext.LastNewSetupActiveReport.TimeStamp.ToLocalTime();
                            }

                            //If the setup was not changed since the last setup, we do not require another setup notification
                            if (!stationContext.HasSetupContentChanged)
                            {
                                Log.Inf("Changeover Manager: Status station '{0}': OK (No setup change).", stationContext.Station.Name);
                            }
                            else if (newSetupTimestamp.AddMinutes(4).ToLocalTime() < stationContext.ChangeoverStarted)
                            {
                                Log.Inf("Changeover Manager: Status station '{0}': WAIT (waiting for new setup active event). Last DNL:'{1}'. Last NSA:'{2}'", stationContext.Station.Name, stationContext.ChangeoverStarted.ToString("yyyy.MM.dd HH:mm:ss"), newSetupTimestamp.ToString("yyyy.MM.dd HH:mm:ss"));
                                allReceived = false;
                                // Keeps the latest changeover start among the waiting stations,
                                // which is what the hang-up delay is measured from.
                                if (latestMissingSignal < stationContext.ChangeoverStarted)
                                {
                                    latestMissingSignal = stationContext.ChangeoverStarted;
                                }
                            }
                            else
                            {
                                Log.Inf("Changeover Manager: Status station '{0}': OK (active event received).", stationContext.Station.Name);
                            }
                        }

                        if (!allReceived)
                        {
                            //No all stations had new setup active events received and have confirmed or denied that the setup does not need to be updated
                            if (DateTime.Now.Subtract(latestMissingSignal) > _changeoverIncompleteWarningTimespan)
                            {
                                if (DateTime.Now.Subtract(_lastDownloadHangupNotified) > _changeoverIncompleteRepeatWarningTimespan)
                                {
                                    try
                                    {
                                        // The notification receives how long the waiting has
                                        // lasted. Its exceptions are logged so that they do not
                                        // end the tick.
                                        _notificationManager.ChangeoverDetectionHangup(DateTime.Now.Subtract(latestMissingSignal));
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Err("Error occurred during notifying ChangeoverDetectionHangup callback.", ex);
                                    }
                                    // The time is updated even if the notification threw, so a
                                    // failing callback is not retried on every tick.
                                    _lastDownloadHangupNotified = DateTime.Now;
                                }
                            }
                        }
                
                        if (allReceived)
                        {
                            // A download arriving on the event thread while this data is built and
                            // sent starts the next changeover, so only the downloads taken here are
                            // cleared below.
                            var inProgressRight = _recipeSecifiedForStationEventArgsInProgressRight;
                            // The pending downloads are taken into locals here so that they can be
                            // cleared exactly below.
                            var inProgressLeft = _recipeSecifiedForStationEventArgsInProgressLeft;
                            //We have new setups and want to send the Changeover Event here
                            if (LineChangeover != null)
                            {
                                //Pack both conveyor infos into one list. It will be analysed than later.
                                var recipeSecifiedForStationEventArgsInProgressList = new List<RecipeSecifiedForStationEventArgs>();
                                if (inProgressRight != null)
                                {
                                    recipeSecifiedForStationEventArgsInProgressList.Add(inProgressRight);
                                }
                                if (inProgressLeft != null)
                                {
                                    recipeSecifiedForStationEventArgsInProgressList.Add(inProgressLeft);
                                }
                                //Generate all required data
                                LineChangeoverEventArgs lineProductionData = GetLineProductionData(recipeSecifiedForStationEventArgsInProgressList);

                                //Set the filters for the setup center client
                                _oibSetupCenterEvents.ComponentFilterByName = new Dictionary<string, int>();
                                foreach (string componentName in _lastChangeoverComponentNameRefMap.Keys)
                                {
                                    _oibSetupCenterEvents.ComponentFilterByName.Add(componentName, 0);
                                }

                                Log.Inf("Changeover Manager: Start calling the LineChangeover callback .");
                                // The handler runs on the timer thread while the instance lock is
                                // held, so later ticks return early until it finishes. If it
                                // throws, the clearing below is skipped and the same changeover is
                                // built and sent again on the next tick.
                                LineChangeover(this, lineProductionData);

                                Log.Inf("Changeover Manager: Successfully sent event for the current line production data.");
                            }
                            // The field is cleared only if it still holds the download taken
                            // above. A newer download stored meanwhile by the event handler stays
                            // pending, and that handler has already reset the analysis flag.
                            Interlocked.CompareExchange(ref _recipeSecifiedForStationEventArgsInProgressRight, null, inProgressRight);
                            Interlocked.CompareExchange(ref _recipeSecifiedForStationEventArgsInProgressLeft, null, inProgressLeft);
                        }

                    }

                    // Reports progress after every tick that found a pending changeover, including
                    // the tick that has just cleared it.
                    OnChangeoverStateChanged();
                }
                catch (Exception ex)
                {
                    Log.Err("Error handling changeover.", ex);
                }
                finally
                {
                    // The flag is cleared on every exit path, including the early return and
                    // exceptions, so the next tick can run.
                    _inProgress = false;
                }
            }
        }

        /// <summary>
        /// Simple callback for changeover file orderings
        /// </summary>
        /// <param name="fi1">The first FileinInfo in the comparison</param>
        /// <param name="fi2">The first second in the comparison</param>
        /// <returns>0: The same, -1 1 is earlier, 1; 2 is earler</returns>
        private static int FileInfoCompare(FileInfo fi1, FileInfo fi2)
        {
            // Orders files by creation time, oldest first, so the cleanup loop always deletes from
            // the front of the list.
            return DateTime.Compare(fi1.CreationTime, fi2.CreationTime);
        }

        /// <summary>
        /// Joins the reference designators of a component with spaces, in the map's enumeration
        /// order, for example "C1 C2". It returns an empty string for a component that is not in
        /// the map, and it needs the map to be non-null.
        /// </summary>
        private string GetRefdes(string componentName)
        {
            string s = string.Empty;
            Dictionary<string, int> refDesDic;
            if (_lastChangeoverComponentNameRefMap.TryGetValue(componentName, out refDesDic))
            {
                foreach (string refdes in refDesDic.Keys)
                {
                    if (!string.IsNullOrEmpty(s))
                        s = s + " ";
                    s = s + refdes;
                }
            }
            return s;
        }

        /// <summary>
        /// Builds the changeover event data: line and setup from the first entry, conveyor info for
        /// each entry, and the reduced actual setup of each station. It then writes the Recipe and
        /// Material CSV files and filters the setups down to components that are placed on the
        /// product. The list must not be empty, because entry 0 is read directly; both callers pass
        /// at least one entry.
        /// </summary>
        private LineChangeoverEventArgs GetLineProductionData(List<RecipeSecifiedForStationEventArgs> recipeSecifiedForStationEventArgsInProgressList)
        {
            var result = new LineChangeoverEventArgs();

            //Do not fill a dictionary - we work with both lanes the same way anyway
            string info = string.Empty;
            // The first entry's recipe decides the setup and line reported for both lanes.
            info += $"Setup: {recipeSecifiedForStationEventArgsInProgressList[0].ProductionScheduleElement.Recipe.Setup.FullPath}{Environment.NewLine}";
            info += $"Recipe: {recipeSecifiedForStationEventArgsInProgressList[0].ProductionScheduleElement.Recipe.FullPath}{Environment.NewLine}";
            result.Line = recipeSecifiedForStationEventArgsInProgressList[0].ProductionScheduleElement.Recipe.Setup.Line;
            result.Setup = recipeSecifiedForStationEventArgsInProgressList[0].ProductionScheduleElement.Recipe.Setup;

            result.MachineSetups = new List<MachineSetup>();

            //Fill conveyor information
            foreach (RecipeSecifiedForStationEventArgs recipeSecifiedForStationEventArgsInProgress in recipeSecifiedForStationEventArgsInProgressList)
            {
                // Only board element 0 of each recipe is reported as that lane's board and side.
                info += $"Board: {recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe.BoardElements[0].Board.FullPath} (Side: {recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe.BoardElements[0].BoardSideProduced} Conveyor: {(recipeSecifiedForStationEventArgsInProgress.IsRightLane ? "Right" : "Left")}){Environment.NewLine}";
                var conveyorInfo = new ConveyorInfo
                {
                    LineJobGuid = recipeSecifiedForStationEventArgsInProgress.LineJobGuid,
                    OrderId = recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.OrderID,
                    Recipe = recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe,
                    Board = recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe.BoardElements[0].Board,
                    BoardSide = recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe.BoardElements[0].BoardSideProduced
                };
                
                if (recipeSecifiedForStationEventArgsInProgress.IsRightLane)
                {
                    result.ConveyorInfoRight = conveyorInfo;
                }
                else
                {
                    result.ConveyorInfoLeft = conveyorInfo;
                }

                //Special Case: 2-in-1-Machines
                if (recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe.Board2Elements.Count > 0)
                {
                    info += $"Board: {recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe.Board2Elements[0].Board.FullPath} (Side: {recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe.Board2Elements[0].BoardSideProduced} Conveyor: Left){Environment.NewLine}";
                    result.ConveyorInfoLeft = new ConveyorInfo
                    {
                        LineJobGuid = recipeSecifiedForStationEventArgsInProgress.LineJobGuid,
                        OrderId = recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.OrderID,
                        Recipe = recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe,
                        Board = recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe.Board2Elements[0].Board,
                        BoardSide = recipeSecifiedForStationEventArgsInProgress.ProductionScheduleElement.Recipe.Board2Elements[0].BoardSideProduced
                    };

                }
            }

            // Header of the station material table that follows in the Recipe file.
            info += "Station,Location,Track,Tower,Level,Division,Component,Refdes" + Environment.NewLine;

            //Query the setup of all stations to fill the component dictionary
            foreach (var sil in _line.StationInLines)
            {
                // Machine ids were fixed in the constructor. Stations whose reduced setup is null
                // are skipped, so MachineSetups can hold fewer entries than the line has stations.
                string machineid = _stationContexts[sil.Station.OID].MachineId;

                var reducedSetup = _oibSetupCenterAccess.GetReducedActualSetup(machineid);
                if (reducedSetup == null)
                {
                    Log.Wrn("Changeover Manager: Reduced actual setup is null for station '{0}' ", sil.Station.Name);
                    continue;
                }

                result.MachineSetups.Add(reducedSetup);
            }

            try
            {
                //We generate a setup center log file
                string changeoverLog = string.Empty;
                changeoverLog += "Time,State,Station,Location,Track,Tower,Level,Division,Component,Refdes,Packaging1,Packaging2,Packaging3" + Environment.NewLine;
                //Generate a list of all components from both recipies
                // The map is filled before it replaces the last one, so a material move handled
                // meanwhile on the event thread reads a complete map.
                var componentNameRefMap = new Dictionary<string, Dictionary<string, int>>();
                var recipes = new List<Recipe>();
                if (result.ConveyorInfoRight != null && result.ConveyorInfoRight.Recipe != null)
                    recipes.Add(result.ConveyorInfoRight.Recipe);
                if (result.ConveyorInfoLeft != null && result.ConveyorInfoLeft.Recipe != null)
                    recipes.Add(result.ConveyorInfoLeft.Recipe);

                foreach (var recipe in recipes)
                {
                    var boardElements = new List<BoardElement>();
                    boardElements.AddRange(recipe.BoardElements.Values);
                    boardElements.AddRange(recipe.Board2Elements.Values);

                    foreach (var lineJobBoardElement in boardElements)
                    {
                        //Required to support dual lane machine setups that can work with one lane if the second conveyor controls another task (WPH)
                        if (null != lineJobBoardElement)
                            AnalysePlacementPositions(lineJobBoardElement.BoardSideProduced == BoardSideType.Top ? lineJobBoardElement.Board.TopSide : lineJobBoardElement.Board.BottomSide, componentNameRefMap);
                    }
                }
                // The map is only swapped in after it is complete. From here on, GetRefdes and the
                // material-moved handler use the new product.
                _lastChangeoverComponentNameRefMap = componentNameRefMap;

                //Generate a machine material map
                var setup = recipeSecifiedForStationEventArgsInProgressList[0].ProductionScheduleElement.Recipe.Setup;

                //Make the material list human readable

                foreach (var station in setup.StationSetups.Values)
                {
                    // Locations are visited in this fixed order, and locations missing from the
                    // station are skipped.
                    foreach (var location in new[] { Location.Front, Location.Rear, Location.Table1, Location.Pipette})
                    {
                        var stationLocation = station.StationLocations.Where(kvp => kvp.Key.LocationType == location).Select(kvp => kvp.Value).FirstOrDefault();
                        if (stationLocation != null)
                        {
                            // The machine location ID is written in the Location column of each
                            // row.
                            int machineLocationId = stationLocation.Location.MCLocationID;
                            //We dump an area dump for completnes... (not required to find slots
                            if (stationLocation.Table != null)
                            {
                                // Track areas are visited in ascending key order, so rows appear
                                // sorted by track.
                                var trackAreaKeys = new List<int>();
                                trackAreaKeys.AddRange(stationLocation.Table.TrackAreas.Keys);
                                trackAreaKeys.Sort();

                                foreach (var trackAreaKey in trackAreaKeys)
                                {
                                    var area = stationLocation.Table.TrackAreas[trackAreaKey];
                                    if (area.Feeder != null)
                                    {
                                        // Tape rows write -1 for tower and level, and the 1-based
                                        // reserve index as division. The third fixed reserve of a
                                        // feeder, for example, appears with division 3.
                                        if (area.Feeder.IFeederType.Species == FeederSpecies.Tape)
                                        {
                                            //Check the reserve setup in the feeder - do we want to search slots here?
                                            var tapeFeeder = area.Feeder as TapeFeeder;

                                            Debug.Assert(tapeFeeder != null, "tapeFeeder != null");
                                            var reserveIndex = 0;
                                            foreach (var tapeReserveType in tapeFeeder.Type.TapeFixedReserves)
                                            {
                                                reserveIndex++;
                                                var tapeReserve = tapeFeeder.TapeReserves[tapeReserveType];
                                                if (tapeReserve.Component != null)
                                                {
                                                    info += string.Format("{0},{1},{2},{3},{4},{5},{6},{7}" + Environment.NewLine, station.Station.Name, machineLocationId, area.StartTrack, -1, -1, reserveIndex, tapeReserve.Component.Name, GetRefdes(tapeReserve.Component.Name));
                                                }
                                            }
                                        }
                                        else if (area.Feeder.IFeederType.Species == FeederSpecies.Linear)
                                        {
                                            //Check the reserve setup in the feeder - do we want to search slots here?
                                            var linearFeeder = area.Feeder as LinearFeeder;

                                            Debug.Assert(linearFeeder != null, "linearFeeder != null");
                                            var reserveIndex = 0;
                                            foreach (var linearReserveType in linearFeeder.Type.LinearFixedReserves)
                                            {
                                                reserveIndex++;
                                                var linearReserve = linearFeeder.LinearReserves[linearReserveType];
                                                if (linearReserve.Component != null)
                                                {
                                                    info += string.Format("{0},{1},{2},{3},{4},{5},{6},{7}" + Environment.NewLine, station.Station.Name, machineLocationId, area.StartTrack, -1, -1, reserveIndex, linearReserve.Component.Name, GetRefdes(linearReserve.Component.Name));
                                                }
                                            }
                                        }
                                        else if (area.Feeder.IFeederType.Species == FeederSpecies.Tray)
                                        {
                                            //Check the reserve setup in the feeder - do we want to search slots here?
                                            var trayFeeder = area.Feeder as TrayFeeder;

                                            Debug.Assert(trayFeeder != null, "trayFeeder != null");
                                            for (int carrierIndex = 0; carrierIndex < trayFeeder.Carriers.Count; carrierIndex++)
                                            {
                                                var carrier = trayFeeder.Carriers[carrierIndex];
                                                var reserveIndex = 0;
                                                foreach (var trayReserve in carrier.TrayReserves)
                                                {
                                                    reserveIndex++;
                                                    if (trayReserve.Component != null)
                                                    {
                                                        info += string.Format("{0},{1},{2},{3},{4},{5},{6},{7}" + Environment.NewLine, station.Station.Name, machineLocationId, area.StartTrack, trayFeeder.Carriers.Count > 1 ? "1 [WPC]" : "- [Manual Tray]", (carrierIndex + 1).ToString(CultureInfo.InvariantCulture), reserveIndex, trayReserve.Component.Name, GetRefdes(trayReserve.Component.Name));
                                                    }
                                                }
                                            }
                                        }
                                        else if (area.Feeder.IFeederType.Species == FeederSpecies.MatrixTray)
                                        {
                                            //Check the reserve setup in the feeder - do we want to search slots here?
                                            var matrixTrayFeeder = area.Feeder as MatrixTrayFeeder;

                                            Debug.Assert(matrixTrayFeeder != null, "matrixTrayFeeder != null");
                                            for (var carrierIndex = 0; carrierIndex < matrixTrayFeeder.Tower1Carriers.Count; carrierIndex++)
                                            {
                                                var carrier = matrixTrayFeeder.Tower1Carriers[carrierIndex];
                                                var reserveIndex = 0;
                                                foreach (var trayReserve in carrier.TrayReserves)
                                                {
                                                    reserveIndex++;
                                                    if (trayReserve.Component != null)
                                                    {
                                                        info += string.Format("{0},{1},{2},{3},{4},{5},{6},{7}" + Environment.NewLine, station.Station.Name, machineLocationId, area.StartTrack, 1, (carrierIndex + 1).ToString(CultureInfo.InvariantCulture), reserveIndex, trayReserve.Component.Name, GetRefdes(trayReserve.Component.Name));
                                                    }
                                                }
                                            }
                                            for (var carrierIndex = 0; carrierIndex < matrixTrayFeeder.Tower2Carriers.Count; carrierIndex++)
                                            {
                                                var carrier = matrixTrayFeeder.Tower2Carriers[carrierIndex];
                                                var reserveIndex = 0;
                                                foreach (var trayReserve in carrier.TrayReserves)
                                                {
                                                    reserveIndex++;
                                                    if (trayReserve.Component != null)
                                                    {
                                                        info += string.Format("{0},{1},{2},{3},{4},{5},{6},{7}" + Environment.NewLine, station.Station.Name, machineLocationId, area.StartTrack, 2, (carrierIndex + 1).ToString(CultureInfo.InvariantCulture), reserveIndex, trayReserve.Component.Name, GetRefdes(trayReserve.Component.Name));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                
                // Lists every component name from the new map, one per line, at the end of the
                // Recipe file.
                info += "Part number List:" + Environment.NewLine;
                foreach (string componentName in _lastChangeoverComponentNameRefMap.Keys)
                {
                    info += componentName + Environment.NewLine;
                }

                // Writes an "Initial" row for each occupied location in each station's reduced
                // setup, which starts the Material log before any later moves are appended.
                foreach (var machineSetup in result.MachineSetups)
                {
                    if (machineSetup == null || machineSetup.Tables == null)
                        continue;
                    foreach (var table in machineSetup.Tables)
                    {
                        if (table == null || table.ComponentLocationStates == null)
                            continue;
                        foreach (var componentLocationState in table.ComponentLocationStates)
                        {
                            if (componentLocationState == null || componentLocationState.PackagingUnit == null)
                                continue;
                            changeoverLog = changeoverLog + CreateLogEntry("Initial", componentLocationState) + Environment.NewLine;
                        }
                    }
                }

                // Log files go to a "Log" folder beside the executing assembly. If the folder does
                // not exist, the cleanup below logs a warning and the write fails into the outer
                // catch.
                var changeoverLogPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Log");

                string fileMaterialName = string.Format(ChangeoverDumpFileName, DateTime.Now.ToString("yyyyMMdd HHmmss"));
                string fileRecipeName = string.Format(RecipeDumpFileName, DateTime.Now.ToString("yyyyMMdd HHmmss"));
                // The new path is set here, so later material moves are appended to the new
                // Material file.
                _lastChangeoverFilePath = Path.Combine(changeoverLogPath, fileMaterialName);
                var recipeLogPath = Path.Combine(changeoverLogPath, fileRecipeName);
                Log.Inf("Changeover Manager: Logging material data to {0}.", _lastChangeoverFilePath);
                Log.Inf("Changeover Manager: Logging recipe data to {0}.", recipeLogPath);

                //Remove all old files from the log subfolder
                string[] searchpatterns = {string.Format("{0}*{1}", MaterialFilePrefix, CsvFileExtension), string.Format("{0}*{1}", RecipeFilePrefix, CsvFileExtension)};
                foreach (string searchpattern in searchpatterns)
                {
                    try
                    {
                        var logFiles = new List<FileInfo>();
                        logFiles.AddRange(new DirectoryInfo(changeoverLogPath).GetFiles(searchpattern));
                        logFiles.Sort(FileInfoCompare);
                        // With 52 files matching, the three oldest are deleted and 49 remain; the
                        // new file then brings the count to 50.
                        while (logFiles.Count >= ChangeoverMaxFilesHistory)
                        {
                            logFiles[0].Delete();
                            logFiles.Remove(logFiles[0]);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Wrn("Changeover Manager: Error deleting old log files.", ex);
                    }
                }

                //Generates the logfile
                bool lockTaken = false;
                try
                {
                    // Both files are written under the file lock so that no material-moved append
                    // lands in between.
                    Monitor.Enter(_fileLock, ref lockTaken);
                    File.AppendAllText(_lastChangeoverFilePath, changeoverLog);
                    File.AppendAllText(recipeLogPath, info);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_fileLock);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while building or writing the logs is only logged. The result is still
                // filtered and returned, and the component map may already be the new one.
                Log.Err("Changeover Manager: Error dumping changeover data into file.", ex);
            }

            //Just a little filter
            foreach (var machineSetup in result.MachineSetups)
            {
                if (machineSetup == null || machineSetup.Tables == null)
                    continue;
                foreach (var table in machineSetup.Tables)
                {
                    if (table == null || table.ComponentLocationStates == null)
                        continue;
                    var newComponentLocationStates = new List<ComponentLocationState>();                        
                    foreach (var componentLocationState in table.ComponentLocationStates)
                    {
                        // A location without a packaging unit places nothing, so it drops out
                        // here as it is skipped for the log rows.
                        if (componentLocationState == null || componentLocationState.PackagingUnit == null)
                            continue;
                        if (string.IsNullOrEmpty(GetRefdes(componentLocationState.PackagingUnit.ComponentName)))
                        {
                            Log.Wrn("FILTERING unexpected packaging unit from reduced setup: PU: {0} Comp:{1}", componentLocationState.PackagingUnit.UID, componentLocationState.PackagingUnit.ComponentName);
                        }
                        else
                        {
                            newComponentLocationStates.Add(componentLocationState);
                        }
                    }
                    // The table's array is replaced in the reduced setup objects held in the
                    // result.
                    table.ComponentLocationStates = newComponentLocationStates.ToArray();
                }
            }

            return result;
        }

        /// <summary>
        /// Analyses the placement positions of a setup to create the component map
        /// </summary>
        /// <param name="boardSide">The board side to analyse.</param>
        private void AnalysePlacementPositions(BoardSide boardSide, Dictionary<string, Dictionary<string, int>> componentNameRefMap)
        {
            // Reads the board side's own placements first, then each child panel matrix
            // recursively.
            AnalysePlacementList(boardSide.PlacementList, componentNameRefMap);
            if (boardSide.ChildPanels != null)
            {
                foreach (var panelMatrix in boardSide.ChildPanels.Values)
                {
                    AnalyseMatrix(panelMatrix, componentNameRefMap);
                }
            }
        }
        
        /// <summary>
        /// Analyses the matrices.
        /// </summary>
        /// <param name="matrix">The matrix.</param>
        private void AnalyseMatrix(PanelMatrix matrix, Dictionary<string, Dictionary<string, int>> componentNameRefMap)
        {
            // Recursion ends at a null matrix or panel. The panel's own placements are read before
            // its nested child panels.
            if (matrix == null)
                return;
            var panel = matrix.Panel;
            if (panel == null)
                return;
            AnalysePlacementList(panel.PlacementList, componentNameRefMap);
            foreach (var childPanelMatrix in panel.ChildPanels.Values)
            {
                AnalyseMatrix(childPanelMatrix, componentNameRefMap);
            }
        }

        /// <summary>
        /// Analyses the placement lists.
        /// </summary>
        /// <param name="placementList">The placement list.</param>
        private void AnalysePlacementList(PlacementList placementList, Dictionary<string, Dictionary<string, int>> componentNameRefMap)
        {
            // Each reference designator is recorded once per component, so a designator that
            // repeats across panel copies adds no second entry. For example, R1 appearing in four
            // panels gives one entry.
            if (placementList == null || placementList.ComponentPlacements == null)
                return;
            foreach (ComponentPlacement compPl in placementList.ComponentPlacements.Values)
            {
                if ((compPl == null) || (compPl.Component == null))
                    continue;
                Dictionary<string, int> referenceMap;
                if (componentNameRefMap.TryGetValue(compPl.Component.Name, out referenceMap))
                {
                    if (!referenceMap.ContainsKey(compPl.RefDesignator))
                    {
                        referenceMap.Add(compPl.RefDesignator, 0);
                    }
                }
                else
                {
                    referenceMap = new Dictionary<string, int>();
                    componentNameRefMap.Add(compPl.Component.Name, referenceMap);
                    if (!referenceMap.ContainsKey(compPl.RefDesignator))
                    {
                        referenceMap.Add(compPl.RefDesignator, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Event to notify about state changes.
        /// </summary>
        private void OnChangeoverStateChanged()
        {
            // Only runs when the event has subscribers. It builds one snapshot with the conveyor
            // flags and a progress entry for each station.
            if (LineChangeoverProgressEvent != null)
            {
                var status = new LineChangeoverProgressEventArgs()
                {
                    ChangeoverInProgressRight = _recipeSecifiedForStationEventArgsInProgressRight != null,
                    ChangeoverInProgressLeft = _recipeSecifiedForStationEventArgsInProgressLeft != null,
                    Line = _line
                };

                foreach (var sil in _line.StationInLines)
                {
                    // Every station of the line has a context, because the constructor created one
                    // for each of them.
                    var context = _stationContexts[sil.Station.OID];

                    // A report counts here only if it is strictly newer than the changeover start,
                    // with none of the 4-minute allowance the timer applies.
                    var gotNewSetupActiveEvent = context.LastNewSetupActiveReport != null && context.LastNewSetupActiveReport.TimeStamp.ToLocalTime() > context.ChangeoverStarted;

                    status.StationProgressess.Add(new StationChangeoverProgress()
                    {
                        StationFullPath = sil.Station.FullPath,
                        ExpectsNewSetupActiveEvent = context.HasSetupContentChanged,
                        GotNewSetupActiveEvent = gotNewSetupActiveEvent
                    });
                }

                // Raised synchronously on the calling thread, which is either the download event
                // thread holding the session monitor or the timer thread holding the instance
                // lock.
                LineChangeoverProgressEvent(this, status);
            }
        }

        #endregion

        #region Cleanup

        public void Dispose()
        {
            // The timer is freed and the event handlers attached in the constructor are
            // detached, so a disposed manager handles no more events.
            DisposeHelper.Free(_timer);
            _oibSpiEvents.RecipeSecifiedForStation -= OibSpiEventsRecipeSecifiedForStation;
            _oibSetupCenterEvents.NewSetupActive -= OibSetupCenterEventsNewSetupActive;
            _oibSetupCenterEvents.MaterialMoved -= OibSetupCenterEventsMaterialMoved;
        }

        #endregion
    }
}
