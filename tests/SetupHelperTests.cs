/*
 * Builds small in-memory line models through the LineWorld fixture and checks the setup keys that
 * SetupHelper produces from them. The first test indexes every feeder kind on one table, and the
 * second derives indexes from recipes, where omitted placements, components, panels and board
 * sides must drop out. The remaining tests cover setup equality and machine-id lookup. Each key
 * joins five numbers with underscores and maps to the component value that the tests expect.
 */
using System.Collections.Generic;
using System.Linq;
using Cyretix.As.Oib.Client.CustomExtensions;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using Xunit;
using BoardSideType = Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.BoardSide;

namespace Tests
{
    public class SetupHelperTests
    {
        [Fact]
        public void StationSetupIndexKeysEveryReserveKindAndSkipsBulkFeeders()
        {
            // Nine components are built so that the expected values 101 to 108 pair with c[1] to
            // c[8] in order; c[0] is never placed.
            var c = Enumerable.Range(0, 9).Select(LineWorld.NewComponent).ToArray();
            // The null middle slot yields no key, so c[2] is expected under position 3 and the
            // later positions are not renumbered.
            var table = LineWorld.TapeTable(c[1], null, c[2]);
            var linear = new LinearFeeder();
            var linearFixedReserve = new LinearFixedReserve();
            linear.Type.LinearFixedReserves.Add(linearFixedReserve);
            // The same LinearFixedReserve instance goes into the feeder type's list and serves as
            // the LinearReserves key; c[3] is expected under track 20.
            linear.LinearReserves.Add(linearFixedReserve, new LinearReserve { Component = c[3] });
            var tray = new TrayFeeder();
            tray.Carriers.Add(Carrier(c[4]));
            // The empty first reserve is skipped, yet c[5] keeps a trailing 2 in its key,
            // "3_30_2_0_2".
            tray.Carriers.Add(Carrier(null, c[5]));
            var matrixTray = new MatrixTrayFeeder();
            matrixTray.Tower1Carriers.Add(Carrier(c[6]));
            matrixTray.Tower2Carriers.Add(Carrier(c[7]));
            matrixTray.Tower2Carriers.Add(Carrier(c[8]));
            table.TrackAreas.Add(20, new TrackArea { StartTrack = 20, Feeder = linear });
            table.TrackAreas.Add(30, new TrackArea { StartTrack = 30, Feeder = tray });
            table.TrackAreas.Add(40, new TrackArea { StartTrack = 40, Feeder = matrixTray });
            // The bulk feeder at track 50 adds no reserves, and no expected key begins with
            // "3_50".
            table.TrackAreas.Add(50, new TrackArea { StartTrack = 50, Feeder = new BulkFeeder() });
            var stationSetup = LineWorld.NewStationSetup(new Station(), table);
            // Every key starts with the location's MCLocationID, so all locations are set to 3
            // before indexing.
            foreach (var location in stationSetup.StationLocations.Keys)
            {
                location.MCLocationID = 3;
            }

            var expected = new Dictionary<string, int>
            {
                { "3_1_1_0_0", 101 }, { "3_1_3_0_0", 102 }, { "3_20_1_0_0", 103 }, { "3_30_1_0_1", 104 },
                { "3_30_2_0_2", 105 }, { "3_40_1_1_1", 106 }, { "3_40_1_2_1", 107 }, { "3_40_1_2_2", 108 }
            };
            // The whole dictionary is compared, so any extra or missing key fails the test,
            // including one from the bulk feeder.
            Assert.Equal(expected, SetupHelper.GetStationSetupIndex(stationSetup));
        }

        [Fact]
        public void SetupIndexesFromRecipesHoldOnlyComponentsThatArePlaced()
        {
            var c = Enumerable.Range(0, 7).Select(LineWorld.NewComponent).ToArray();
            var table = LineWorld.TapeTable(c[1], c[2], c[3], c[4], c[5], c[6]);
            var station = new Station { OID = 7 };
            var setup = new Setup { Line = new Line() };
            setup.Line.StationInLines.Add(new StationInLine { Station = station });
            // The station setup is stored under the station-in-line, and the result is read back
            // by the station's OID 7.
            setup.StationSetups.Add(setup.Line.StationInLines[0], LineWorld.NewStationSetup(station, table));

            // C1 placed; C2's placement and C3 itself omitted; C4 on a fully omitted matrix; C5 on
            // a matrix with one panel of two omitted.
            var placements = LineWorld.Placements(c[1], c[2], c[3]);
            placements.ComponentPlacements["R2"].Omit = true;
            c[3].Omit = true;
            // Both recipes share one setup, so their placements are merged into a single index for
            // station 7.
            var recipe = LineWorld.NewRecipe("Recipe", placements, setup);
            var omitted = new PanelMatrix { Rows = 1, Columns = 2, Panel = new Panel { PlacementList = LineWorld.Placements(c[4]) } };
            omitted.OmittedPanels.AddRange(new[] { "1", "2" });
            var partly = new PanelMatrix { Rows = 1, Columns = 2, Panel = new Panel { PlacementList = LineWorld.Placements(c[5]) } };
            // Only one of the two panels is omitted, so c[5] stays and is expected under position
            // 5.
            partly.OmittedPanels.Add("1");
            recipe.BoardElements[0].Board.TopSide.ChildPanels.Add("Omitted", omitted);
            recipe.BoardElements[0].Board.TopSide.ChildPanels.Add("Partly", partly);

            // The other conveyor produces an omitted bottom side that places C6.
            var other = LineWorld.NewRecipe("Other", null, setup);
            other.BoardElements[0].BoardSideProduced = BoardSideType.Bottom;
            // Omitting the whole produced bottom side removes c[6], even though its own placement
            // is not marked as omitted.
            other.BoardElements[0].Board.BottomSide = new BoardSide { Omit = true, PlacementList = LineWorld.Placements(c[6]) };

            var indexes = SetupHelper.GetStationSetupIndexesFromRecipe(new[] { recipe, other });
            // Only c[1] and c[5] remain; each other component is removed for the reason given
            // above.
            Assert.Equal(new Dictionary<string, int> { { "1_1_1_0_0", 101 }, { "1_1_5_0_0", 105 } }, indexes[7]);
        }

        [Fact]
        public void SetupsAreEqualOnlyWithTheSameKeysAndComponents()
        {
            var setup = new Dictionary<string, int> { { "1_1_1_0_0", 101 }, { "1_1_2_0_0", 102 } };
            // Two nulls count as equal, but null against a dictionary is unequal in either order.
            Assert.True(SetupHelper.AreComponenteSetupsEqual(null, null));
            Assert.False(SetupHelper.AreComponenteSetupsEqual(setup, null));
            Assert.False(SetupHelper.AreComponenteSetupsEqual(null, setup));
            // A separate copy compares equal, so equality depends on contents, not on reference.
            Assert.True(SetupHelper.AreComponenteSetupsEqual(setup, new Dictionary<string, int>(setup)));
            // The remaining cases are: a missing key, a key of the same count but a different
            // name, and the same key with a different value.
            Assert.False(SetupHelper.AreComponenteSetupsEqual(setup, new Dictionary<string, int> { { "1_1_1_0_0", 101 } }));
            Assert.False(SetupHelper.AreComponenteSetupsEqual(setup, new Dictionary<string, int> { { "1_1_1_0_0", 101 }, { "1_1_3_0_0", 102 } }));
            Assert.False(SetupHelper.AreComponenteSetupsEqual(setup, new Dictionary<string, int> { { "1_1_1_0_0", 101 }, { "1_1_2_0_0", 103 } }));
        }

        [Fact]
        public void MachineIdComesFromStationsLastDownload()
        {
            var world = new LineWorld();
            // A station that the session does not know, here OID 99, yields null rather than an
            // exception.
            Assert.Equal("M2", SpiHelper.GetMachineId(world.Spi.Session, world.S2.Identity));
            Assert.Null(SpiHelper.GetMachineId(world.Spi.Session, new Station { OID = 99 }.Identity));
        }

        /// <summary>
        /// Adds one TrayReserve per argument, including nulls, so a null occupies a reserve
        /// position without a component.
        /// </summary>
        private static TrayCarrier Carrier(params Component[] components)
        {
            var carrier = new TrayCarrier();
            foreach (var component in components)
            {
                carrier.TrayReserves.Add(new TrayReserve { Component = component });
            }
            return carrier;
        }
    }
}
