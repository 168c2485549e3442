/*
 * Drives ChangeoverManager over a fresh LineWorld in each test by raising download, New Setup
 * Active and material events. Each test then checks the LineChangeover and progress events the
 * world records, GetCurrentLineProductionData, and the Recipe and Material CSV files under
 * Log.Folder. Outcomes that may arrive after the raising call returns are polled with
 * LineWorld.WaitFor, and file checks read the newest file of a kind by write time. Log.Folder and
 * the appSettings file are shared by all tests, and the assembly attribute in LineWorld runs tests
 * one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Cyretix.As.Oib.Client;
using Cyretix.As.Oib.Client.CustomExtensions;
using www.siplace.com.OIB._2008._05.SetupCenter.Contracts.Data;
using Xunit;

namespace Tests
{
    public class ChangeoverManagerTests
    {
        [Fact]
        public void StartReadsMachineIdsAndSetupIndexesOfEveryStation()
        {
            var world = new LineWorld();
            using (world.CreateManager())
            {
                // A new job of the active recipe changes no station's setup index, so it needs no
                // New Setup Active report, and each station's machine ID gives its machine setup.
                world.Download(world.ElementA, "JobA2");
                // WaitFor allows up to 20 seconds, so the changeover may be raised after Download
                // returns.
                Assert.True(LineWorld.WaitFor(() => world.Changeover != null));
                // RecipeA places C1 and C2, so PU4 (C4), PU3 (C3) and M1's empty location are left
                // out of the machine setups.
                Assert.Equal(new[] { "PU1" }, LineWorld.Units(world.Changeover.MachineSetups[0]));
                Assert.Equal(new[] { "PU2" }, LineWorld.Units(world.Changeover.MachineSetups[1]));
            }

            // A null line path gives ArgumentNullException. A path with no object in the session,
            // such as OtherLine, gives ApplicationException.
            Assert.Throws<ArgumentNullException>(() => new ChangeoverManager(world.Spi, world.SpiEvents, world.SetupCenter, world.SetupCenterEvents, world.LineControl, world.CreateNotifications(), null));
            Assert.Throws<ApplicationException>(() => new ChangeoverManager(world.Spi, world.SpiEvents, world.SetupCenter, world.SetupCenterEvents, world.LineControl, world.CreateNotifications(), "OtherLine"));
            // Once one station of the line has no download data entry, building a manager fails
            // with ApplicationException.
            world.Spi.Session.ProductionDataManager.LineControlData.DownloadData.Remove(world.Spi.Session.ProductionDataManager.LineControlData.DownloadData.Keys.Last());
            Assert.Throws<ApplicationException>(() => world.CreateManager());
        }

        [Fact]
        public void StartIgnoresRecipeDownloadMoreThanTenSecondsFromSetupDownload()
        {
            // S1's recipe download lies 11 seconds before its setup download, while S2's stays 2
            // seconds after.
            var world = new LineWorld(recipeSecondsAfterSetupOnS1: -11);
            using (world.CreateManager())
            {
                world.Download(world.ElementA, "JobA2");
                // With S1's recipe download ignored, only S1 is expected to report New Setup
                // Active, even for the already active RecipeA. It never reports, so no changeover
                // is raised.
                Assert.True(LineWorld.WaitFor(() => world.Progress.Any(progress => progress.StationProgressess[0].ExpectsNewSetupActiveEvent)));
                Assert.DoesNotContain(world.Progress, progress => progress.StationProgressess[1].ExpectsNewSetupActiveEvent);
                Assert.Null(world.Changeover);
            }
        }

        [Fact]
        public void DownloadOfNewLineJobRaisesChangeoverOnceChangedStationsReport()
        {
            var world = new LineWorld();
            using (var manager = world.CreateManager())
            {
                // RecipeB swaps C2 for C3, so only S2's setup index changes.
                world.Download(world.ElementB, "JobB");
                // This is read without waiting, so the in-progress event for both conveyors is
                // already recorded when Download returns.
                Assert.True(world.Progress.Last().ChangeoverInProgressRight && world.Progress.Last().ChangeoverInProgressLeft);
                Assert.True(LineWorld.WaitFor(() => world.Progress.Any(progress => progress.StationProgressess[1].ExpectsNewSetupActiveEvent)));
                // S1 places C1 under both recipes, so it expects no report.
                Assert.False(world.Progress.Last().StationProgressess[0].ExpectsNewSetupActiveEvent);
                Assert.Null(world.Changeover);

                // The only outstanding report arrives, which completes the changeover.
                world.NewSetupActive(world.S2);
                Assert.True(LineWorld.WaitFor(() => world.Changeover != null));
                LineChangeoverEventArgs changeover = world.Changeover;
                Assert.Same(world.Line, changeover.Line);
                Assert.Same(world.Setup, changeover.Setup);
                Assert.Same(world.RecipeB, changeover.ConveyorInfoRight.Recipe);
                // Line job GUIDs carry the -R or -L suffix that Download appends per conveyor, and
                // the order ID comes from ElementB.
                Assert.Equal("JobB-R", changeover.ConveyorInfoRight.LineJobGuid);
                Assert.Equal("OrderB", changeover.ConveyorInfoLeft.OrderId);
                Assert.Equal("JobB-L", changeover.ConveyorInfoLeft.LineJobGuid);
                // C4 and C2 are placed by no recipe, and M1's location without a packaging unit drops out.
                Assert.Equal(new[] { "PU1" }, LineWorld.Units(changeover.MachineSetups[0]));
                Assert.Equal(new[] { "PU3" }, LineWorld.Units(changeover.MachineSetups[1]));
                // The material event filter is narrowed to the components that RecipeB places.
                Assert.Equal(new[] { "C1", "C3" }, world.SetupCenterEvents.ComponentFilterByName.Keys.OrderBy(name => name));

                // The recipe file lists each placement per station, with its component and
                // reference designator.
                string recipeFile = File.ReadAllText(LineWorld.NewestFile("Recipe"));
                Assert.Contains("Recipe: RecipeB", recipeFile);
                Assert.Contains("S1,1,1,-1,-1,1,C1,R1", recipeFile);
                Assert.Contains("S2,1,1,-1,-1,2,C3,R3", recipeFile);
                string materialFile = File.ReadAllText(LineWorld.NewestFile("Material"));
                // Unlike MachineSetups, the Initial rows of the material file include PU2. Its
                // component C2 is not placed by RecipeB, so it is marked in place of a reference
                // designator.
                Assert.Contains(",Initial,M1,1,1,0,0,1,C1,R1,PU1,-,-", materialFile);
                Assert.Contains(",Initial,M2,1,1,0,0,1,C2,[Component does not exist in product],PU2,-,-", materialFile);

                // The tick that raised the changeover reports it done; a repeat of the job or a
                // download to another line starts nothing.
                Assert.True(LineWorld.WaitFor(() => !world.Progress.Last().ChangeoverInProgressRight));
                // Repeating the same line job, and a download for a station outside the line (OID
                // 99), must add no progress events.
                int progressEvents = world.Progress.Count;
                world.Download(world.ElementB, "JobB");
                world.SpiEvents.RaiseRecipeSecifiedForStation(new RecipeSecifiedForStationEventArgs
                {
                    DownloadTime = DateTime.Now,
                    IsRightLane = true,
                    StationIdentity = new Cyretix.As.Oib.SiplacePro.Proxy.Architecture.Objects.Identity { OID = 99, Name = "Other" },
                    ProductionScheduleElement = world.ElementA,
                    LineJobGuid = "JobOther"
                });
                Assert.Equal(progressEvents, world.Progress.Count);

                // A download that arrives while a changeover is sent starts the next changeover.
                manager.LineChangeover += (sender, args) => { if (args.ConveyorInfoRight.LineJobGuid == "JobB2-R") world.Download(world.ElementB, "JobB3"); };
                world.Download(world.ElementB, "JobB2");
                Assert.True(LineWorld.WaitFor(() => world.Changeover.ConveyorInfoRight.LineJobGuid == "JobB3-R"));
            }
        }

        [Fact]
        public void ChangedStationThatNeverReportsWarnsAtFirstStation()
        {
            // Shortens the incomplete-changeover warning and its repeat to 1 second, so the
            // warning falls within WaitFor's 20 seconds.
            LineWorld.SetSetting("ChangeoverIncompleteWarningSeconds", "1");
            LineWorld.SetSetting("ChangeoverIncompleteRepeatWarningSeconds", "1");
            try
            {
                var world = new LineWorld();
                using (world.CreateManager())
                {
                    world.Download(world.ElementB, "JobB");
                    // S2 never reports New Setup Active, so once the warning delay passes a
                    // message is queued.
                    Assert.True(LineWorld.WaitFor(() => !world.Display.DisplayServiceSession.Messages.IsEmpty));
                    var message = world.Display.DisplayServiceSession.Messages.First();
                    // The warning goes to the first station, even though S2 is the station that
                    // has not reported.
                    Assert.Equal(LineWorld.FirstPath, message.StationPath);
                    Assert.Contains("Auftragswechsel", message.Text);
                    Assert.Null(world.Changeover);
                }
            }
            finally
            {
                // Passing null removes the keys, so later tests see these settings absent again.
                LineWorld.SetSetting("ChangeoverIncompleteWarningSeconds", null);
                LineWorld.SetSetting("ChangeoverIncompleteRepeatWarningSeconds", null);
            }
        }

        [Fact]
        public void MaterialMovedIsAppendedToMaterialFileOnlyAfterChangeover()
        {
            var world = new LineWorld();
            using (var manager = world.CreateManager())
            {
                // This move is raised before any changeover or production data request, so it must
                // never reach a Material file.
                world.SetupCenterEvents.RaiseMaterialMoved(Moved(new MaterialMoveData { Action = (int)MaterialAction.Set, PackagingUnitLocation = LineWorld.NewUnit("M1", 1, "PU-EARLY", "C1") }));
                // Requesting the current production data writes the Recipe and Material files, and
                // moves raised after it are appended.
                manager.GetCurrentLineProductionData();
                // PU5 spliced to PU6 fills the two trailing spliced columns of the Split row.
                var chain = new PackagingUnit { UID = "PU5", SplicedPackagingUnit = new PackagingUnit { UID = "PU6" } };
                world.SetupCenterEvents.RaiseMaterialMoved(Moved(
                    new MaterialMoveData { Action = (int)MaterialAction.Split2, PackagingUnitLocation = LineWorld.NewUnit("M2", 1, "PU2", "C2", chain) },
                    new MaterialMoveData { Action = (int)MaterialAction.Refill, PackagingUnitLocation = LineWorld.NewUnit("M1", 2, "PU7", "C9") }));

                // The file is read straight after raising, with no wait, and the two moves are the
                // last two rows in report order.
                string[] rows = File.ReadAllLines(LineWorld.NewestFile("Material"));
                // Split2, value 9, is written as Split (9). C2 is placed by RecipeA as R2.
                Assert.EndsWith(",Split (9),M2,1,1,0,0,1,C2,R2,PU2,PU5,PU6", rows[rows.Length - 2]);
                // C9 is placed by no active recipe.
                Assert.EndsWith(",Refill,M1,1,1,0,0,2,C9,[Component does not exist in product],PU7,-,-", rows[rows.Length - 1]);
                // Checks every Material file, not just the newest.
                Assert.DoesNotContain(Directory.GetFiles(Log.Folder, "Material_*.csv"), file => File.ReadAllText(file).Contains("PU-EARLY"));
            }
        }

        [Fact]
        public void CurrentLineProductionDataDescribesActiveRecipes()
        {
            var world = new LineWorld();
            using (var manager = world.CreateManager())
            {
                // Without any changeover, the data describes what line control reports as active:
                // RecipeA on both conveyors, and job JobA from the download data.
                LineChangeoverEventArgs data = manager.GetCurrentLineProductionData();
                Assert.Same(world.Setup, data.Setup);
                Assert.Same(world.RecipeA, data.ConveyorInfoRight.Recipe);
                Assert.Same(world.RecipeA, data.ConveyorInfoLeft.Recipe);
                Assert.Equal("JobA", data.ConveyorInfoRight.LineJobGuid);
                Assert.Equal(new[] { "PU1" }, LineWorld.Units(data.MachineSetups[0]));
                Assert.Equal(new[] { "PU2" }, LineWorld.Units(data.MachineSetups[1]));
                Assert.Contains("Recipe: RecipeA", File.ReadAllText(LineWorld.NewestFile("Recipe")));

                // With one station's download entry gone, the method returns null instead of
                // throwing.
                world.Spi.Session.ProductionDataManager.LineControlData.DownloadData.Remove(world.Spi.Session.ProductionDataManager.LineControlData.DownloadData.Keys.First());
                Assert.Null(manager.GetCurrentLineProductionData());
            }
        }

        [Fact]
        public void ChangeoverKeepsAtMostFiftyFilesOfEachKind()
        {
            var world = new LineWorld();
            // Adds 55 older files of each kind. With the file written by the call there are at
            // least 56 per kind, and trimming leaves 50.
            Directory.CreateDirectory(Log.Folder);
            for (int i = 0; i < 55; i++)
            {
                File.WriteAllText(Path.Combine(Log.Folder, "Material_old" + i + ".csv"), string.Empty);
                File.WriteAllText(Path.Combine(Log.Folder, "Recipe_old" + i + ".csv"), string.Empty);
            }

            using (var manager = world.CreateManager())
            {
                // One call writes one new file of each kind and trims the rest.
                manager.GetCurrentLineProductionData();
            }

            Assert.Equal(50, Directory.GetFiles(Log.Folder, "Material*.csv").Length);
            Assert.Equal(50, Directory.GetFiles(Log.Folder, "Recipe*.csv").Length);
            // The newly written file survives the trimming.
            Assert.Contains("Recipe: RecipeA", File.ReadAllText(LineWorld.NewestFile("Recipe")));
        }

        /// <summary>
        /// Wraps the moves in one report request, keeping the given order.
        /// </summary>
        private static MaterialMovedEventArgs Moved(params MaterialMoveData[] data)
        {
            return new MaterialMovedEventArgs
            {
                MaterialMovedReportRequest = new MaterialMovedReportRequest { MaterialMovedReport = new MaterialMovedReport { MaterialMovementData = data } }
            };
        }
    }
}
