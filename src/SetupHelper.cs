/*
 * Builds and compares per-station setup indexes: flat dictionaries that map a slot key (machine
 * location, track, division, tower, level) to the OID of the component set up there.
 * GetStationSetupIndexesFromRecipe first collects every component that is actually placed on the
 * produced board sides of up to two recipes. It does this by walking placement lists and recursing
 * through nested panel matrices, with one shared dictionary passed down as an accumulator. It then
 * indexes each station setup of one recipe's setup through GetStationSetupIndex, keeping only
 * those collected components. AreComponenteSetupsEqual compares two such indexes. Every member is
 * static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyretix.As.Oib.SiplacePro.Proxy.Architecture;
using Cyretix.As.Oib.SiplacePro.Proxy.Architecture.Collections;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Types;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Mathematics;

namespace Cyretix.As.Oib.Client.CustomExtensions
{
    /// <summary>
    /// Provides the logic to query exactly what will happen during a band-wide changeover.
    /// </summary>
    static internal class SetupHelper
    {
        /// <summary>
        /// Joins the five numbers with underscores, e.g. location 3, track 12, division 2, tower 0,
        /// level 0 gives "3_12_2_0_0". Every slot in a station must yield a distinct string,
        /// because GetStationSetupIndex adds keys with Dictionary.Add, which throws on a duplicate.
        /// </summary>
        public static string GetKey(int location, int track, int division, int tower, int level)
        {
            return location + "_" + track + "_" +  division + "_" + tower + "_" + level;
        }


        /// <summary>
        /// Compares two Setups and returns, whether the setups are identical
        /// </summary>
        /// <param name="setup1">SetupIndex 1</param>
        /// <param name="setup2">SetupIndex 2</param>
        /// <returns>True, if setups are identical, false otherwise</returns>
        public static bool AreComponenteSetupsEqual(Dictionary<string, int> setup1, Dictionary<string, int> setup2)
        {
            // Two null indexes count as equal, so a station with no index on either side is
            // reported as unchanged.
            if (setup1 == null && setup2 == null)
            {
                return true;
            }
            else if( setup1 == null && setup2 != null || setup1 != null && setup2 == null)
            {
                // Exactly one side is null here, so the setups are treated as different and the
                // comparison stops before touching either dictionary.
                Log.Dbg("Setup has changed as one is null, the other not. {0} {1}", setup1 == null, setup2 == null);
                return false;
            }

            // The counts are checked first so that the one-way loop below is enough: with equal
            // counts, finding every key of setup1 in setup2 with the same OID proves that both key
            // sets are identical.
            if (setup1.Count != setup2.Count)
            {
                Log.Dbg("Setup has changed: differnt number of entries: {0} and {1}.", setup1.Count, setup2.Count);
                return false;
            }
            

            // Returns on the first differing slot, so only that one difference reaches the debug
            // log.
            foreach (KeyValuePair<string, int> kvp1 in setup1)
            {
                int setup2Oid;
                if (!setup2.TryGetValue(kvp1.Key, out setup2Oid))
                {
                    Log.Dbg("Setup has changed: setup key not present in second setup: {0}.", kvp1.Key);

                    return false;
                }
                else if (setup2Oid != kvp1.Value)
                {
                    Log.Dbg("Setup has changed: setup key {0} has different component ids: {1} and {2}.", kvp1.Key, kvp1.Value, setup2Oid);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks every location, its table's track areas and each feeder's reserves to build the
        /// slot-to-component map. When filteredComponents is null, every reserve that holds a
        /// component is included; otherwise only components present as keys of the filter are
        /// included. Throws ApplicationException when a required part of the model is null. Throws
        /// ArgumentException from Dictionary.Add if two reserves produce the same key.
        /// </summary>
        public static Dictionary<string, int> GetStationSetupIndex(StationSetup stationSetup, Dictionary<Component, object> filteredComponents = null)
        {
            if (stationSetup == null)
            {
                throw new ArgumentNullException("stationSetup");
            }

            Dictionary<string, int> result = new Dictionary<string, int>(); //knows no setup, will not change when the station changes

            if (stationSetup.StationLocations == null)
            {
                throw new ApplicationException("stationSetup.StationLocations is null");
            }

            //----get locations
            foreach (var stationLocation in stationSetup.StationLocations.Values) //go through all locations
            {
                // A location without a table holds no feeders and adds no entries.
                if (stationLocation.Table != null)
                {
                    if (stationLocation.Location == null)
                    {
                        throw new ApplicationException("stationLocation.Location is null");
                    }
                    // The machine location id becomes the first part of every key built for this
                    // location.
                    var machineLocationId = stationLocation.Location.MCLocationID;

                    if (stationLocation.Table.TrackAreas == null)
                    {
                        throw new ApplicationException("stationLocation.Table.TrackAreas is null");
                    }

                    foreach (var trackArea in stationLocation.Table.TrackAreas.Values) //go through all feeders
                    {
                        // Track areas with no feeder mounted are skipped silently.
                        if (trackArea.Feeder != null)
                        {
                            if (trackArea.Feeder.IFeederType == null)
                            {
                                throw new ApplicationException("trackArea.Feeder.IFeederType is null");
                            }

                            // The feeder species decides which concrete feeder type is cast to and
                            // how the division, tower and level parts of the key are numbered.
                            switch (trackArea.Feeder.IFeederType.Species)
                            {
                                // Bulk feeders never enter the index; continue moves on to the
                                // next track area.
                                case FeederSpecies.Bulk:
                                    continue;
                                case FeederSpecies.Tape:
                                    var tapeFeeder = (TapeFeeder)trackArea.Feeder;
                                    if (tapeFeeder == null)
                                    {
                                        throw new ApplicationException(
                                          "Feeder of species 'FeederSpecies.Tape' returns null after cast (TapeFeeder).");
                                    }

                                    if (tapeFeeder.Type == null)
                                    {
                                        throw new ApplicationException("feeder.Type is null");
                                    }

                                    if (tapeFeeder.Type.TapeFixedReserves == null)
                                    {
                                        throw new ApplicationException("feeder.Type.TapeFixedReserves is null");
                                    }
                                    // The counter is incremented before it is used, so the first
                                    // fixed reserve is division 1. It also counts reserves that
                                    // hold no component, so each division keeps its position.
                                    // Example: reserves [empty, OID 42] at location 3, track 5
                                    // give only "3_5_2_0_0" -> 42.
                                    int divTape = 0;

                                    foreach (TapeFixedReserve tapeReserve in tapeFeeder.Type.TapeFixedReserves)
                                    {
                                        divTape++;
                                        // The feeder's reserve is looked up by the type's fixed
                                        // reserve, so the division order follows the feeder type's
                                        // reserve list.
                                        TapeReserve reserveTape = tapeFeeder.TapeReserves[tapeReserve];

                                        if (reserveTape.Component != null)
                                        {
                                            // A component is indexed only when no filter was given
                                            // or when it was collected as placed on the board.
                                            if (filteredComponents == null || filteredComponents.ContainsKey(reserveTape.Component))
                                            {
                                                result.Add(GetKey(machineLocationId, trackArea.StartTrack, divTape, 0, 0),
                                                            reserveTape.Component.OID);
                                            }
                                        }
                                    }
                                    break;
                                case FeederSpecies.Linear:
                                    {
                                        var linearFeeder = (LinearFeeder)trackArea.Feeder;
                                        if (linearFeeder == null)
                                        {
                                            throw new ApplicationException(
                                              "Feeder of species 'FeederSpecies.Linear' returns null after cast (LinearFeeder).");
                                        }

                                        if (linearFeeder.Type == null)
                                        {
                                            throw new ApplicationException("feeder.Type is null");
                                        }
                                        if (linearFeeder.Type.LinearFixedReserves == null)
                                        {
                                            throw new ApplicationException("feeder.Type.LinearFixedReserves is null");
                                        }

                                        // Same numbering as for tape feeders: divisions are
                                        // 1-based positions in the type's fixed reserve list, and
                                        // tower and level stay 0.
                                        int divLin = 0;
                                        foreach (LinearFixedReserve fixedReserveLinear in linearFeeder.Type.LinearFixedReserves)
                                        {
                                            divLin++;
                                            LinearReserve linearReserve = linearFeeder.LinearReserves[fixedReserveLinear];

                                            if (linearReserve.Component != null)
                                            {
                                                if (filteredComponents == null || filteredComponents.ContainsKey(linearReserve.Component))
                                                {
                                                    result.Add(GetKey(machineLocationId, trackArea.StartTrack, divLin, 0, 0),
                                                                linearReserve.Component.OID);
                                                }
                                            }
                                        }
                                    }
                                    break;
                                case FeederSpecies.Tray:
                                    var trayFeeder = (TrayFeeder)trackArea.Feeder;
                                    if (trayFeeder == null)
                                    {
                                        throw new ApplicationException(
                                          "Feeder of species 'FeederSpecies.Tray' returns null after cast (TrayFeeder).");
                                    }

                                    if (trayFeeder.Type == null)
                                    {
                                        throw new ApplicationException("feeder.Type is null");
                                    }

                                    if (trayFeeder.Carriers == null)
                                    {
                                        throw new ApplicationException("feeder.Carriers is null");
                                    }


                                    // Each carrier's position i becomes level i + 1, and the
                                    // division count restarts at 1 for every carrier. Example: the
                                    // first reserve of the second carrier at location 3, track 20
                                    // gives "3_20_1_0_2".
                                    for (int i = 0; i < trayFeeder.Carriers.Count; i++)
                                    {
                                        var trayCarrier = trayFeeder.Carriers[i];
                                        int divTray = 0;
                                        foreach (TrayReserve reserveTray in trayCarrier.TrayReserves)
                                        {
                                            // A null entry in a carrier's reserve list aborts the
                                            // whole index build instead of being skipped.
                                            if (reserveTray == null)
                                            {
                                                throw new ApplicationException("Tray Reserve is null");
                                            }

                                            divTray++;

                                            if (reserveTray.Component != null)
                                            {
                                                if (filteredComponents == null || filteredComponents.ContainsKey(reserveTray.Component))
                                                {
                                                    result.Add(GetKey(machineLocationId, trackArea.StartTrack, divTray, 0, i + 1), reserveTray.Component.OID);
                                                }
                                            }
                                        }
                                    }
                                    break;
                                case FeederSpecies.MatrixTray:
                                    var mTrayFeeder = (MatrixTrayFeeder)trackArea.Feeder;
                                    if (mTrayFeeder == null)
                                    {
                                        throw new ApplicationException(
                                          "Feeder of species 'FeederSpecies.MatrixTray' returns null after cast (MatrixTrayFeeder).");
                                    }

                                    if (mTrayFeeder.Type == null)
                                    {
                                        throw new ApplicationException("feeder.Type is null");
                                    }

                                    if (mTrayFeeder.Tower1Carriers == null)
                                    {
                                        throw new ApplicationException("feeder.Tower1Carriers is null");
                                    }

                                    if (mTrayFeeder.Tower2Carriers == null)
                                    {
                                        throw new ApplicationException("feeder.Tower2Carriers is null");
                                    }

                                    // Tower 1 carriers use 1 as the tower part of the key and
                                    // tower 2 carriers use 2. Plain tray feeders use 0, so
                                    // carriers with the same level and division in different
                                    // towers get different keys.
                                    for (int i = 0; i < mTrayFeeder.Tower1Carriers.Count; i++)
                                    {
                                        var tower1Carrier = mTrayFeeder.Tower1Carriers[i];
                                        int divMTray = 0;

                                        foreach (TrayReserve reserveTower1 in tower1Carrier.TrayReserves)
                                        {
                                            if (reserveTower1 == null)
                                            {
                                                throw new ApplicationException("Tray Reserve is null");
                                            }

                                            divMTray++;

                                            if (reserveTower1.Component != null)
                                            {
                                                if (filteredComponents == null || filteredComponents.ContainsKey(reserveTower1.Component))
                                                {
                                                    result.Add(GetKey(machineLocationId, trackArea.StartTrack, divMTray, 1, i+1), reserveTower1.Component.OID);
                                                }
                                            }
                                        }
                                    }

                                    for (int i = 0; i < mTrayFeeder.Tower2Carriers.Count; i++)
                                    {
                                        var tower2Carrier = mTrayFeeder.Tower2Carriers[i];
                                        int divMTray = 0;

                                        foreach (TrayReserve reserveTower2 in tower2Carrier.TrayReserves)
                                        {
                                            if (reserveTower2 == null)
                                            {
                                                throw new ApplicationException("Tray Reserve is null");
                                            }

                                            divMTray++;

                                            if (reserveTower2.Component != null)
                                            {
                                                if (filteredComponents == null || filteredComponents.ContainsKey(reserveTower2.Component))
                                                {
                                                    result.Add(GetKey(machineLocationId, trackArea.StartTrack, divMTray, 2, i + 1), reserveTower2.Component.OID);
                                                }
                                            }
                                        }
                                    }
                                    break;
                                // Any other species adds nothing for this track area.
                                default:
                                    continue;
                            } //switch
                        } //if (trackArea.Feeder != null)
                    } // foreach (var trackArea in stationLocation.Table.TrackAreas.Values)
                } //if (stationLocation.Table != null) 
            } // foreach (var stationLocation in stationSetup.StationLocations.Values) 
            // An empty dictionary is returned when no location holds a matching component.
            return result;
        }


        /// <summary>
        /// Takes the setup from two recipes and produces a setup index.
        /// </summary>
        /// <param name="recipes">Tuple of two recipes</param>
        /// <returns>A dictionary for each station a list of components with indexes</returns>
        internal static Dictionary<int, Dictionary<string, int>> GetStationSetupIndexesFromRecipe(Recipe[] recipes)
        {
            // Only a null array is rejected here. Null elements are allowed: the loop below skips
            // them, and the setup is taken from the second element when the first is null.
            if (recipes == null)
            { 
                throw new ArgumentException("recipes is not allowed to be an empty list or null");
            }


            //gather all components on the board, which are populated. Only these components go into the setup index.
            Dictionary<Component, object> filteredComponents = new Dictionary<Component, object>();
            // The filter is the union of components placed by every non-null recipe, across both
            // BoardElements and Board2Elements. Setup slots whose component no recipe places are
            // left out of the index.
            foreach (Recipe recipe in recipes)
            {
                if (recipe != null)
                {
                    foreach (BoardElement boardElement in recipe.BoardElements)
                    {
                        GetComponentsOnBoardSide(boardElement.Board, boardElement.BoardSideProduced, filteredComponents);
                    }

                    foreach (BoardElement boardElement in recipe.Board2Elements)
                    {
                        GetComponentsOnBoardSide(boardElement.Board, boardElement.BoardSideProduced, filteredComponents);
                    }
                }
            }

            //finally when the list of all components to populate is complete, produce the setups
            Dictionary<int, Dictionary<string, int>> result = new Dictionary<int, Dictionary<string, int>>();
            // The station setups come from this one recipe, while the filter was built from all
            // recipes, so each index holds this setup's slots restricted to components that any
            // recipe places.
            Recipe theRecipe = (recipes[0] ?? recipes[1]);

            // This block only writes diagnostics. Any exception raised while checking or logging
            // is caught and logged as a warning, and the index build below still runs.
            try
            {
                //Seems that the setup collection is sometimes incomplete. Report that to the log.
                bool setupError = false;
                // Checks that every station in the line has an entry in the setup's StationSetups
                // dictionary, and stops at the first one that is missing.
                foreach (var sil in theRecipe.Setup.Line.StationInLines)
                {
                    if (!theRecipe.Setup.StationSetups.ContainsKey(sil))
                    {
                        setupError = true;
                        break;
                    }
                }

                // When one is missing, both the line's station list and every key/value pair of
                // the setup dictionary are logged, so the two can be matched by OID.
                if (setupError)
                {
                    Log.Wrn("SPI setup inconsistency defected.");
                    foreach (var sil in theRecipe.Setup.Line.StationInLines)
                    {
                        Log.Wrn("SIL Station OID={0} Station Name={1} SIL OID={2}.", sil.Station.OID, sil.Station.FullPath, sil.OID);
                    }

                    foreach (var silSetup in theRecipe.Setup.StationSetups)
                    {
                        Log.Wrn("Station Setup Dic: Key   Station OID={0} Station Name={1} SIL OID={2}.", silSetup.Key.Station.OID, silSetup.Key.Station.FullPath, silSetup.Key.OID);
                        Log.Wrn("Station Setup Dic: Value Station OID={0} Station Name={1} SIL OID={2}.", silSetup.Value.Station.OID, silSetup.Value.Station.FullPath, silSetup.Value.OID);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Wrn("SPI setup inconsistency logging failed.", e);
            }


            // One index is built per station setup and keyed by the station OID. Dictionary.Add
            // throws if two station setups belong to the same station OID.
            foreach (var stationSetup in theRecipe.Setup.StationSetups.Values)
            {
                var stationSetupIndex = GetStationSetupIndex(stationSetup, filteredComponents);
                    result.Add(stationSetup.Station.OID, stationSetupIndex);
            }

            return result;
        }

        /// <summary>
        /// Extract all components, which are populated in this setup
        /// </summary>
        /// <param name="board"></param>
        /// <param name="boardSideProduced"></param>
        /// <param name="filteredComponents"></param>
        private static void GetComponentsOnBoardSide(Board board, Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.BoardSide boardSideProduced, Dictionary<Component, object> filteredComponents)
        {
            // Fetches the board side that the recipe produces. An omitted side contributes
            // nothing, and its child panels are not visited either.
            Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects.BoardSide boardSide = board.GetBoardSide(boardSideProduced);
            if (boardSide.Omit)
            {
                return;
            }

            // The side's own placement list is read first; a side without one may still carry
            // components through its child panels.
            PlacementList placementList = boardSide.PlacementList;
            // exists placementList of board side and would be placed as a result
            if (placementList != null)
            {
                GetComponentsFromPlacementList(placementList, filteredComponents);
            }

            // Child panels are always visited for a non-omitted side, whether or not the side has
            // its own placement list.
            DictionaryProxy<string, PanelMatrix> childPanels = boardSide.ChildPanels;
            GetComponentsOnPanelCollection(childPanels.ValueList, filteredComponents);
        }

        /// <summary>
        /// Loop through all panels, skip those that are omitted completely
        /// </summary>
        /// <param name="panelMatrixes"></param>
        /// <param name="filteredComponents"></param>
        private static void GetComponentsOnPanelCollection(IEnumerable<PanelMatrix> panelMatrixes, Dictionary<Component, object> filteredComponents)
        {
            // Recurses through nested panel matrices and adds their placements to the shared
            // filter dictionary. The recursion depth follows the panel nesting of the board.
            foreach (PanelMatrix childPanelMatrix in panelMatrixes)
            {
                // The panel count is the matrix size, e.g. 2 columns by 3 rows gives 6. The matrix
                // is skipped only when all 6 panels are omitted; with 5 omitted, its components
                // are still collected, because a single panel definition is shared by every
                // position.
                Int64 childPanelCount = childPanelMatrix.Columns * childPanelMatrix.Rows;
                if (childPanelMatrix.OmittedPanels.Count != childPanelCount)
                {
                    Panel childPanel = childPanelMatrix.Panel;
                    // A panel without a placement list still passes on to its own sub-panels
                    // below.
                    PlacementList placementList = childPanel.PlacementList;
                    // exists placementList of child panel and would be placed as a result
                    if (placementList != null)
                    {
                        GetComponentsFromPlacementList(placementList, filteredComponents);
                    }
                        
                    DictionaryProxy<string, PanelMatrix> subPanels = childPanel.ChildPanels;
                    // Sub-panels are checked against the same all-omitted rule at their own level.
                    GetComponentsOnPanelCollection(subPanels.ValueList, filteredComponents);
                }
            }
        }

        /// <summary>
        /// Extract components from placementlist
        /// </summary>
        /// <param name="placementList"></param>
        /// <param name="filteredComponents"></param>
        private static void GetComponentsFromPlacementList(PlacementList placementList, Dictionary<Component, object> filteredComponents)
        {
            // The dictionary is used as a set with null values. A component is added once, and
            // only when both its placement and the component itself are not omitted. The
            // ContainsKey check keeps Add from throwing when the same component appears again on
            // another panel or board side.
            foreach (ComponentPlacement componentPlacement in placementList.ComponentPlacements.Values)
            {
                if(!componentPlacement.Omit && !componentPlacement.Component.Omit && !filteredComponents.ContainsKey(componentPlacement.Component))
                {
                    filteredComponents.Add(componentPlacement.Component, null);
                }
            } 
        }
    }
}
