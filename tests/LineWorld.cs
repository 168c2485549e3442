/*
 * Builds the data of a two-station line and loads it into the client access objects. This covers
 * the line, its setup, two recipes and a two-element schedule in the SPI session, plus each
 * station's last setup and recipe downloads. It also sets the line control status with RecipeA on
 * both conveyors, the display's station paths and the actual machine setups keyed by machine ID.
 * CreateManager builds a ChangeoverManager over that state and records its events in Changeover
 * and Progress. Download and NewSetupActive raise the events a running line would, and static
 * helpers build objects, poll conditions, find log files and edit appSettings.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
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
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A line of two stations held by the stand-in servers: one setup whose tape feeders hold C1
    /// and C4 on S1 and C2 and C3 on S2; RecipeA places C1 and C2, RecipeB places C1 and C3, so S2's
    /// setup index changes between them. RecipeA is active on both conveyors.
    /// </summary>
    internal class LineWorld
    {
        /// <summary>
        /// FirstPath and LastPath are the full paths of S1 and S2; the display session holds them,
        /// and tests compare message paths against them.
        /// </summary>
        public const string LinePath = "Line1";
        public const string FirstPath = "Line1/S1";
        public const string LastPath = "Line1/S2";

        public readonly OibClient Client = new OibClient { LineFullPath = LinePath };
        public readonly OibSpiAccess Spi = new OibSpiAccess();
        public readonly OibSpiEvents SpiEvents = new OibSpiEvents();
        public readonly OibSetupCenterAccess SetupCenter = new OibSetupCenterAccess();
        public readonly OibSetupCenterEvents SetupCenterEvents = new OibSetupCenterEvents();
        public readonly OibLineControlAccess LineControl = new OibLineControlAccess();
        public readonly OibDisplayServiceAccess Display = new OibDisplayServiceAccess();
        public readonly Line Line = new Line { OID = 1 };
        public readonly Station S1 = new Station { OID = 11, Name = "S1", FullPath = FirstPath };
        public readonly Station S2 = new Station { OID = 12, Name = "S2", FullPath = LastPath };
        public readonly Setup Setup;
        public readonly Recipe RecipeA, RecipeB;
        public readonly ProductionScheduleElement ElementA, ElementB;
        /// <summary>
        /// The manager's handler fills this queue while the test thread reads it during polling,
        /// hence a concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<LineChangeoverProgressEventArgs> Progress = new ConcurrentQueue<LineChangeoverProgressEventArgs>();
        /// <summary>
        /// Each LineChangeover overwrites this field, so it holds the latest changeover, or null
        /// before the first.
        /// </summary>
        public LineChangeoverEventArgs Changeover;

        /// <summary>
        /// recipeSecondsAfterSetupOnS1 shifts S1's last recipe download against its setup download.
        /// The default 2 matches S2, and -11 puts it 11 seconds earlier.
        /// </summary>
        public LineWorld(int recipeSecondsAfterSetupOnS1 = 2)
        {
            var c1 = NewComponent(1);
            var c2 = NewComponent(2);
            var c3 = NewComponent(3);
            var c4 = NewComponent(4);
            // Insertion order gives S1 index 0 and S2 index 1, the indexes the tests use for
            // StationProgressess and MachineSetups.
            Line.StationInLines.Add(new StationInLine { OID = 21, Station = S1 });
            Line.StationInLines.Add(new StationInLine { OID = 22, Station = S2 });
            Setup = new Setup { FullPath = "Setup1", Line = Line };
            // Each station setup is keyed by its StationInLine entry and holds one table.
            Setup.StationSetups.Add(Line.StationInLines[0], NewStationSetup(S1, TapeTable(c1, c4)));
            Setup.StationSetups.Add(Line.StationInLines[1], NewStationSetup(S2, TapeTable(c2, c3)));
            // Both recipes share Setup, so switching recipes changes only which components are
            // placed, not the setup.
            RecipeA = NewRecipe("RecipeA", Placements(c1, c2), Setup);
            RecipeB = NewRecipe("RecipeB", Placements(c1, c3), Setup);
            ElementA = new ProductionScheduleElement { ID = 1, Recipe = RecipeA, OrderID = "OrderA" };
            ElementB = new ProductionScheduleElement { ID = 2, Recipe = RecipeB, OrderID = "OrderB" };
            var schedule = new ProductionSchedule();
            schedule.ProductionScheduleElements.Add(ElementA);
            schedule.ProductionScheduleElements.Add(ElementB);

            // Objects are looked up by path. LinePath finds the line, the recipe keys match
            // RecipeFullName and RecipeDisplayPath, and Schedule1 matches the schedule display
            // name.
            Session session = Spi.Session;
            session.Objects[LinePath] = Line;
            session.Objects["RecipeA"] = RecipeA;
            session.Objects["RecipeB"] = RecipeB;
            session.Objects["Schedule1"] = schedule;
            // Setup downloads lie 10 minutes in the past, before any download that Download stamps
            // with DateTime.Now.
            var setupTime = DateTime.Now.AddMinutes(-10);
            // Machine IDs M1 and M2 are the keys of SetupCenter.ActualSetups set below.
            AddDownload(S1, "M1", setupTime, setupTime.AddSeconds(recipeSecondsAfterSetupOnS1));
            AddDownload(S2, "M2", setupTime, setupTime.AddSeconds(2));
            var lineStatus = new LineControlLineStatus();
            // Adds one status per station, each reporting RecipeA on both conveyors; the loop
            // variable only counts stations.
            foreach (var unused in Line.StationInLines)
            {
                lineStatus.LineControlStationStati.Add(new LineControlStationStatus
                {
                    RightConveyorStatus = new ConveyorStatus { RecipeName = "RecipeA" },
                    LeftConveyorStatus = new ConveyorStatus { RecipeName = "RecipeA" }
                });
            }
            // Keyed by the line's OID.
            LineControl.LineControlSession.LineStati[Line.OID] = lineStatus;
            Display.DisplayServiceSession.StationPaths.Add(FirstPath);
            Display.DisplayServiceSession.StationPaths.Add(LastPath);

            // M1 holds a location without a packaging unit; C4 and C2/C3 are placed by one recipe only or none.
            SetupCenter.ActualSetups["M1"] = NewMachineSetup(NewUnit("M1", 1, "PU1", "C1"), NewUnit("M1", 2, "PU4", "C4"), new ComponentLocationState());
            SetupCenter.ActualSetups["M2"] = NewMachineSetup(NewUnit("M2", 1, "PU2", "C2"), NewUnit("M2", 2, "PU3", "C3"));
        }

        public OperatorNotificationManager CreateNotifications()
        {
            return new OperatorNotificationManager(Client, Spi, LineControl, Display);
        }

        public ChangeoverManager CreateManager()
        {
            // Handlers are attached after the constructor returns, so nothing raised during
            // construction is recorded.
            var manager = new ChangeoverManager(Spi, SpiEvents, SetupCenter, SetupCenterEvents, LineControl, CreateNotifications(), LinePath);
            manager.LineChangeover += (sender, args) => Changeover = args;
            manager.LineChangeoverProgressEvent += (sender, args) => Progress.Enqueue(args);
            return manager;
        }

        /// <summary>
        /// Delivers a download of the element to the first station on both conveyors.
        /// </summary>
        public void Download(ProductionScheduleElement element, string lineJob)
        {
            // Right conveyor first, then left. Each gets the job name with a suffix, so JobB gives
            // JobB-R and JobB-L.
            foreach (var right in new[] { true, false })
            {
                // Only S1, the first station, receives the download, stamped with the current
                // local time.
                SpiEvents.RaiseRecipeSecifiedForStation(new RecipeSecifiedForStationEventArgs
                {
                    DownloadTime = DateTime.Now,
                    IsRightLane = right,
                    StationIdentity = S1.Identity,
                    ProductionScheduleElement = element,
                    ProductionScheduleDisplayName = "Schedule1",
                    RecipeFullName = element.Recipe.FullPath,
                    LineJobGuid = lineJob + (right ? "-R" : "-L")
                });
            }
        }

        public void NewSetupActive(Station station)
        {
            // Reports by full path that Setup1 is active on the station, stamped in UTC as the
            // report contract states.
            SetupCenterEvents.RaiseNewSetupActive(new NewSetupActiveEventArgs
            {
                NewSetupActiveReportRequest = new NewSetupActiveReportRequest
                {
                    NewSetupActiveReport = new NewSetupActiveReport { TimeStamp = DateTime.UtcNow, StationName = station.FullPath, SetupName = Setup.FullPath }
                }
            });
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms until the condition holds or the seconds pass. It returns true at
            // once if the condition already holds, and false after the deadline; the default 20
            // seconds allows about 200 checks.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public static string NewestFile(string prefix)
        {
            // Picks the CSV whose name is the prefix plus an underscore and whose last write time
            // is latest; Last throws if there is none.
            return new DirectoryInfo(Log.Folder).GetFiles(prefix + "_*.csv").OrderBy(file => file.LastWriteTimeUtc).Last().FullName;
        }

        /// <summary>
        /// Sets an appSettings value of the test host's config, or removes it for null.
        /// </summary>
        public static void SetSetting(string key, string value)
        {
            // Edits the test host's own config file, with each key prefixed by the extensions
            // namespace.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing first leaves the key holding only the new value.
            config.AppSettings.Settings.Remove("Cyretix.As.Oib.Client.Extensions." + key);
            if (value != null)
            {
                config.AppSettings.Settings.Add("Cyretix.As.Oib.Client.Extensions." + key, value);
            }
            config.Save();
            // Without the refresh, ConfigurationManager.AppSettings keeps serving the cached
            // values.
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static Component NewComponent(int number)
        {
            // For example, 3 gives OID 103 and name C3.
            return new Component { OID = 100 + number, Name = "C" + number };
        }

        public static PlacementList Placements(params Component[] components)
        {
            var list = new PlacementList();
            foreach (var component in components)
            {
                // The designator is R plus the text after the first character, so C3 gives R3;
                // placements are keyed by it.
                var refdes = "R" + component.Name.Substring(1);
                list.ComponentPlacements.Add(refdes, new ComponentPlacement { Component = component, ComponentShape = new ComponentShape(), RefDesignator = refdes });
            }
            return list;
        }

        public static Recipe NewRecipe(string name, PlacementList topPlacements, Setup setup)
        {
            // Only the top side carries placements, and the board element produces the top side.
            var board = new Board { FullPath = "Board" + name, TopSide = new BoardSide { Name = "Top", PlacementList = topPlacements }, BottomSide = new BoardSide { Name = "Bottom" } };
            // FullPath equals the name, matching the session object keys and the RecipeName in the
            // line status.
            var recipe = new Recipe { Name = name, FullPath = name, Setup = setup };
            recipe.BoardElements.Add(new BoardElement { Board = board, BoardSideProduced = Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.BoardSide.Top });
            return recipe;
        }

        public static StationSetup NewStationSetup(Station station, Table table)
        {
            var stationSetup = new StationSetup { Station = station };
            // One front location with ID 1 holds the table.
            var location = new MachineLocation { LocationType = Location.Front, MCLocationID = 1 };
            stationSetup.StationLocations.Add(location, new StationLocation { Location = location, Table = table });
            return stationSetup;
        }

        /// <summary>
        /// A table whose track 1 holds a tape feeder with a reserve for each component (or none).
        /// </summary>
        public static Table TapeTable(params Component[] components)
        {
            // Adds one fixed reserve per component, in argument order, each mapped to a reserve
            // for that component; with no components the feeder stays empty.
            var feeder = new TapeFeeder();
            foreach (var component in components)
            {
                var reserve = new TapeFixedReserve();
                feeder.Type.TapeFixedReserves.Add(reserve);
                feeder.TapeReserves[reserve] = new TapeReserve { Component = component };
            }
            var table = new Table();
            // The single track area is keyed 1 and starts at track 1.
            table.TrackAreas.Add(1, new TrackArea { StartTrack = 1, Feeder = feeder });
            return table;
        }

        private void AddDownload(Station station, string machineId, DateTime setupTime, DateTime recipeTime)
        {
            // A factory, so each of the two recipe slots gets its own object. Both name RecipeA,
            // schedule element 1 and job JobA.
            Func<DownloadRecipeData> recipe = () => new DownloadRecipeData
            {
                DownloadTimeStamp = recipeTime,
                RecipeDisplayPath = "RecipeA",
                ProductionScheduleDisplayName = "Schedule1",
                ProductionScheduleElementID = 1,
                LineJobGUID = "JobA"
            };
            // Keyed by the station's identity; the recipe timestamp may precede the setup
            // timestamp, as in the -11 case.
            Spi.Session.ProductionDataManager.LineControlData.DownloadData.Add(station.Identity, new DownloadData
            {
                LastDownloadSetupData = new DownloadSetupData { MachineID = machineId, DownloadTimeStamp = setupTime },
                LastDownloadRecipeData1 = recipe(),
                LastDownloadRecipeData2 = recipe()
            });
        }

        public static ComponentLocationState NewUnit(string machine, int division, string uid, string component, PackagingUnit spliced = null)
        {
            // Location 1 and track 1, with Tower and Level left at 0. The division tells units of
            // one machine apart, and spliced becomes the unit's spliced chain.
            return new ComponentLocationState
            {
                PackagingUnit = new PackagingUnit { UID = uid, ComponentName = component, SplicedPackagingUnit = spliced },
                ComponentLocation = new ComponentLocation { Machine = new Machine { MachineName = machine }, Location = 1, Track = 1, Division = division }
            };
        }

        private static MachineSetup NewMachineSetup(params ComponentLocationState[] states)
        {
            // A single table holding every given state.
            return new MachineSetup { Tables = new[] { new SetupTable { ComponentLocationStates = states } } };
        }

        public static string[] Units(MachineSetup setup)
        {
            // Reads PackagingUnit of every state, so a setup that still held M1's empty location
            // would throw here. The assertions therefore also check that the empty location was
            // dropped.
            return setup.Tables.SelectMany(table => table.ComponentLocationStates).Select(state => state.PackagingUnit.UID).ToArray();
        }
    }
}
