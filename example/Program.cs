/*
 * Builds a two-station line with two recipes in the session objects of the object server, line
 * control, setup center and display service, then creates a ChangeoverManager and an
 * OperatorNotificationManager over them. Main raises RecipeB downloads for both lanes of Station1
 * and then a New Setup Active report for Station2, and blocks until the manager's LineChangeover
 * handler signals. It then prints the newest Recipe and Material CSV files and raises a refill.
 * Last, it triggers a trace-data and an inkspot rejection and prints the stops and display
 * messages they left. Main returns 1 if no LineChangeover arrives within 30 seconds, else 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cyretix.As.Oib.Client;
using Cyretix.As.Oib.Client.CustomExtensions;
using Cyretix.As.Oib.SiplacePro.LineControl.Contracts.Data;
using Cyretix.As.Oib.SiplacePro.Proxy.Architecture;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Types;
using www.siplace.com.OIB._2008._05.SetupCenter.Contracts.Data;
using BoardSide = Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects.BoardSide;

namespace Example
{
    /// <summary>
    /// Does the client program's part: puts a small line into the stand-ins of the servers, creates
    /// the extensions as the client does and runs a changeover through them.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Shared by Main and the builders below; the station OIDs 11 and 12 become machine IDs
        /// "M11" and "M12" through "M" + station.OID, which must match the ActualSetups keys set
        /// further down.
        /// </summary>
        private static readonly Line Line = new Line { OID = 1 };
        private static readonly Station First = new Station { OID = 11, Name = "Station1", FullPath = "Line/Station1" };
        private static readonly Station Second = new Station { OID = 12, Name = "Station2", FullPath = "Line/Station2" };

        public static int Main()
        {
            // 1. The line as the servers hold it: RecipeA places C1 and C2, RecipeB C1 and C3.
            var components = Enumerable.Range(1, 3).Select(i => new Component { OID = i, Name = "C" + i }).ToArray();
            // Station order matters: Station1 is index 0 and Station2 index 1, and the line status
            // entries are added in the same order, because GetLineStatusForStationOID picks an
            // entry by its position in the line.
            Line.StationInLines.Add(new StationInLine { OID = 21, Station = First });
            Line.StationInLines.Add(new StationInLine { OID = 22, Station = Second });
            // One Setup is shared by both recipes and named "Setup", the SetupName the New Setup
            // Active report carries; Station1 holds C1 and Station2 holds C2 and C3.
            var setup = new Setup { FullPath = "Setup", Line = Line };
            setup.StationSetups.Add(Line.StationInLines[0], StationSetup(First, components[0]));
            setup.StationSetups.Add(Line.StationInLines[1], StationSetup(Second, components[1], components[2]));
            var schedule = new ProductionSchedule();
            // Element ID 1 is RecipeA for Order1 and ID 2 is RecipeB for Order2; the initial
            // downloads refer to ID 1 and the changeover events pass element index 1, which is ID
            // 2.
            schedule.ProductionScheduleElements.Add(new ProductionScheduleElement { ID = 1, OrderID = "Order1", Recipe = Recipe("RecipeA", setup, components[0], components[1]) });
            schedule.ProductionScheduleElements.Add(new ProductionScheduleElement { ID = 2, OrderID = "Order2", Recipe = Recipe("RecipeB", setup, components[0], components[2]) });

            var spi = new OibSpiAccess();
            // Session.GetObject looks up by exact full path, so the keys must equal "Line"
            // (client.LineFullPath), "Schedule" (the schedule display name) and each recipe's
            // FullPath ("RecipeA", "RecipeB"), which the downloads name.
            spi.Session.Objects["Line"] = Line;
            spi.Session.Objects["Schedule"] = schedule;
            foreach (var element in schedule.ProductionScheduleElements)
            {
                spi.Session.Objects[element.Recipe.FullPath] = element.Recipe;
            }
            var lineControl = new OibLineControlAccess();
            var lineStatus = new LineControlLineStatus();
            // Keyed by Line.OID, 1; the station entries are appended in the loop below.
            lineControl.LineControlSession.LineStati[Line.OID] = lineStatus;
            var setupCenter = new OibSetupCenterAccess();
            foreach (var station in new[] { First, Second })
            {
                // One minute back, so these first downloads are older than the DateTime.Now
                // downloads raised in step 4.
                var downloadTime = DateTime.Now.AddMinutes(-1);
                // The same record serves conveyor 1 (right) and conveyor 2 (left), so both lanes
                // start on RecipeA, element 1, job "Job1".
                var recipeData = new DownloadRecipeData { DownloadTimeStamp = downloadTime, RecipeDisplayPath = "RecipeA", ProductionScheduleDisplayName = "Schedule", ProductionScheduleElementID = 1, LineJobGUID = "Job1" };
                spi.Session.ProductionDataManager.LineControlData.DownloadData.Add(station.Identity, new DownloadData
                {
                    LastDownloadSetupData = new DownloadSetupData { MachineID = "M" + station.OID, DownloadTimeStamp = downloadTime },
                    LastDownloadRecipeData1 = recipeData,
                    LastDownloadRecipeData2 = recipeData
                });
                // Both conveyors report RecipeA as active, matching the downloads above.
                lineStatus.LineControlStationStati.Add(new LineControlStationStatus
                {
                    RightConveyorStatus = new ConveyorStatus { RecipeName = "RecipeA" },
                    LeftConveyorStatus = new ConveyorStatus { RecipeName = "RecipeA" }
                });
            }
            // Machine M11 holds PU1 with C1 at division 1; M12 holds PU2 with C2 at division 1 and
            // PU3 with C3 at division 2.
            setupCenter.ActualSetups["M11"] = MachineSetup(Unit("M11", 1, "PU1", "C1"));
            setupCenter.ActualSetups["M12"] = MachineSetup(Unit("M12", 1, "PU2", "C2"), Unit("M12", 2, "PU3", "C3"));
            var display = new OibDisplayServiceAccess();
            // Only paths in this set are reported as delivered by SendMessageByStationPath; a
            // message to any other path is still recorded, but with DeliveredSuccessfully false.
            display.DisplayServiceSession.StationPaths.Add(First.FullPath);
            display.DisplayServiceSession.StationPaths.Add(Second.FullPath);

            // 2. The extensions, created as the client creates them.
            var client = new OibClient { LineFullPath = "Line" };
            var spiEvents = new OibSpiEvents();
            var setupCenterEvents = new OibSetupCenterEvents();
            // The same notification manager is handed to the ChangeoverManager below, so both work
            // on one set of server connections.
            var notifications = new OperatorNotificationManager(client, spi, lineControl, display);
            // Set by the LineChangeover handler and awaited by Main; without it Main would go on
            // before the changeover is reported.
            var changeoverDone = new ManualResetEventSlim();
            // The using block disposes the manager on every exit, including the early return 1
            // after a timeout.
            using (var manager = new ChangeoverManager(spi, spiEvents, setupCenter, setupCenterEvents, lineControl, notifications, client.LineFullPath))
            {
                // Prints one "path expected X got Y" entry per station, joined by "; ", after the
                // two lane flags.
                manager.LineChangeoverProgressEvent += (sender, args) => Print("Changeover progress: right {0}, left {1}; {2}", args.ChangeoverInProgressRight, args.ChangeoverInProgressLeft,
                    string.Join("; ", args.StationProgressess.Select(station => string.Format("{0} expected {1} got {2}", station.StationFullPath, station.ExpectsNewSetupActiveEvent, station.GotNewSetupActiveEvent))));
                manager.LineChangeover += (sender, args) =>
                {
                    // Prints the changeover data before releasing Main, so the summary appears
                    // ahead of the file names.
                    Summary("LineChangeover", args);
                    changeoverDone.Set();
                };

                // 3. What the line produces now.
                Summary("Current line production data", manager.GetCurrentLineProductionData());

                // 4. A changeover to RecipeB: Station2's setup changes, so it reports New Setup Active.
                foreach (var right in new[] { true, false })
                {
                    // Raised twice, right lane first and then left, each with its own job GUID;
                    // both name Station1, RecipeB and schedule element ID 2.
                    spiEvents.RaiseRecipeSecifiedForStation(new RecipeSecifiedForStationEventArgs
                    {
                        DownloadTime = DateTime.Now,
                        IsRightLane = right,
                        StationIdentity = First.Identity,
                        ProductionScheduleElement = schedule.ProductionScheduleElements[1],
                        ProductionScheduleDisplayName = "Schedule",
                        RecipeFullName = "RecipeB",
                        LineJobGuid = right ? "Job2-Right" : "Job2-Left"
                    });
                }
                // Names Station2 by its FullPath "Line/Station2", the path also registered with
                // the display service.
                setupCenterEvents.RaiseNewSetupActive(new NewSetupActiveEventArgs
                {
                    NewSetupActiveReportRequest = new NewSetupActiveReportRequest
                    {
                        NewSetupActiveReport = new NewSetupActiveReport { TimeStamp = DateTime.UtcNow, StationName = Second.FullPath, SetupName = setup.FullPath }
                    }
                });
                // Wait returns false when 30 seconds pass without Set; Main then returns 1 without
                // reading any files.
                if (!changeoverDone.Wait(TimeSpan.FromSeconds(30)))
                {
                    Print("No LineChangeover within 30 seconds.");
                    return 1;
                }
                // Captured before the material movement, so the later read shows the same file
                // after the refill.
                string materialFile = Newest("Material");
                Print("Recipe file: {0}", Newest("Recipe"));
                Print("Material file: {0}", materialFile);

                // 5. A material movement after the changeover.
                setupCenterEvents.RaiseMaterialMoved(new MaterialMovedEventArgs
                {
                    MaterialMovedReportRequest = new MaterialMovedReportRequest
                    {
                        MaterialMovedReport = new MaterialMovedReport
                        {
                            MaterialMovementData = new[] { new MaterialMoveData { Action = (int)MaterialAction.Refill, PackagingUnitLocation = Unit("M12", 2, "PU4", "C3", "PU3") } }
                        }
                    }
                });
                // The refill puts PU4 with C3 at M12 division 2 and names PU3 as its spliced unit,
                // the unit that held that place; this reads the file chosen before the movement.
                Print("Material file after the movement:{0}{1}", Environment.NewLine, File.ReadAllText(materialFile));

                // 6. Rejected trace data and virtual-inkspot data.
                notifications.TraceDataRejected();
                // Each call may add station stops and display messages, which the two loops below
                // print.
                notifications.VihDataRejected("No inkspot data for the panel.");
                // Enumerating a ConcurrentQueue walks a snapshot, so stops enqueued during the
                // loop are not printed.
                foreach (var stop in lineControl.LineControlSession.Stops)
                {
                    Print("Station stop: OID {0}: {1}", stop.StationOID, stop.Reason);
                }
                foreach (var message in display.DisplayServiceSession.Messages)
                {
                    Print("Message at {0}: {1}", message.StationPath, message.Text);
                }
            }

            // 7. The manager is disposed.
            return 0;
        }

        private static void Print(string format, params object[] args)
        {
            // The format gets "==> " in front and goes to Console.WriteLine; a literal brace in
            // the format would throw FormatException.
            Console.WriteLine("==> " + format, args);
        }

        /// <summary>
        /// Every member it reads must be non-null, else a NullReferenceException is thrown; the
        /// machine setups flatten to tokens like "M11:PU1/C1 M12:PU2/C2 M12:PU3/C3".
        /// </summary>
        private static void Summary(string title, LineChangeoverEventArgs data)
        {
            Print("{0}: line OID {1}, setup {2}, right {3} ({4}, {5}), left {6} ({7}, {8}), machine setups: {9}", title, data.Line.OID, data.Setup.FullPath,
                data.ConveyorInfoRight.Recipe.FullPath, data.ConveyorInfoRight.OrderId, data.ConveyorInfoRight.LineJobGuid,
                data.ConveyorInfoLeft.Recipe.FullPath, data.ConveyorInfoLeft.OrderId, data.ConveyorInfoLeft.LineJobGuid,
                string.Join(" ", data.MachineSetups.SelectMany(setup => setup.Tables).SelectMany(table => table.ComponentLocationStates)
                    .Select(state => state.ComponentLocation.Machine.MachineName + ":" + state.PackagingUnit.UID + "/" + state.PackagingUnit.ComponentName)));
        }

        private static string Newest(string prefix)
        {
            // Picks the file last written among prefix_*.csv in the log folder; GetFiles throws if
            // the folder is missing, and Last throws InvalidOperationException if no file matches.
            return new DirectoryInfo(Log.Folder).GetFiles(prefix + "_*.csv").OrderBy(file => file.LastWriteTimeUtc).Last().FullName;
        }

        /// <summary>
        /// Builds one table at the front location with MCLocationID 1 and a single tape feeder on
        /// track area 1 starting at track 1; for Station2 with C2 and C3, that feeder holds two
        /// reserves.
        /// </summary>
        private static StationSetup StationSetup(Station station, params Component[] components)
        {
            var feeder = new TapeFeeder();
            foreach (var component in components)
            {
                var reserve = new TapeFixedReserve();
                // The same reserve object goes into the feeder type's list and serves as the key
                // in TapeReserves, so the reserves can be matched by reference.
                feeder.Type.TapeFixedReserves.Add(reserve);
                feeder.TapeReserves.Add(reserve, new TapeReserve { Component = component });
            }
            var table = new Table();
            table.TrackAreas.Add(1, new TrackArea { StartTrack = 1, Feeder = feeder });
            var location = new MachineLocation { LocationType = Location.Front, MCLocationID = 1 };
            var stationSetup = new StationSetup { Station = station };
            // The same MachineLocation instance is both the dictionary key and the
            // StationLocation's Location.
            stationSetup.StationLocations.Add(location, new StationLocation { Location = location, Table = table });
            return stationSetup;
        }

        /// <summary>
        /// Placements are keyed and designated "R" plus the component OID, e.g. "R1" and "R3" for
        /// RecipeB; only the top side has a placement list, and the board is "Board" plus the
        /// recipe name.
        /// </summary>
        private static Recipe Recipe(string name, Setup setup, params Component[] components)
        {
            var placements = new PlacementList();
            foreach (var component in components)
            {
                placements.ComponentPlacements.Add("R" + component.OID, new ComponentPlacement { Component = component, ComponentShape = new ComponentShape(), RefDesignator = "R" + component.OID });
            }
            var board = new Board { FullPath = "Board" + name, TopSide = new BoardSide { Name = "Board" + name, PlacementList = placements }, BottomSide = new BoardSide() };
            var recipe = new Recipe { Name = name, FullPath = name, Setup = setup };
            // Fully qualified because the file's BoardSide alias names the board-side object
            // class, not this enum.
            recipe.BoardElements.Add(new BoardElement { Board = board, BoardSideProduced = Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.BoardSide.Top });
            return recipe;
        }

        /// <summary>
        /// Always at location 1, track 1; a null splicedUid leaves SplicedPackagingUnit null,
        /// otherwise it is a unit holding only that UID.
        /// </summary>
        private static ComponentLocationState Unit(string machine, int division, string uid, string component, string splicedUid = null)
        {
            return new ComponentLocationState
            {
                PackagingUnit = new PackagingUnit { UID = uid, ComponentName = component, SplicedPackagingUnit = splicedUid == null ? null : new PackagingUnit { UID = splicedUid } },
                ComponentLocation = new ComponentLocation { Machine = new Machine { MachineName = machine }, Location = 1, Track = 1, Division = division }
            };
        }

        /// <summary>
        /// Puts all given states into one table of one machine setup.
        /// </summary>
        private static MachineSetup MachineSetup(params ComponentLocationState[] states)
        {
            return new MachineSetup { Tables = new[] { new SetupTable { ComponentLocationStates = states } } };
        }
    }
}
