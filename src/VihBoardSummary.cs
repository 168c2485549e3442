using System.Collections.Generic;
using System.Linq;

// OIB
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using BoardSideType = Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.BoardSide;

namespace Cyretix.As.Oib.Client.CustomExtensions
{
    /// <summary>
    /// Parses a recipe and creates a summary of the board structure.
    /// </summary>
    internal class VihBoardSummary
    {
        /// <summary>
        /// List of all circuits of the board in the recipe.
        /// </summary>
        public List<string> Circuits { get; set; }

        /// <summary>
        /// Flag if the top side of the board is produced.
        /// </summary>
        public bool IsTopSide { get; set; }

        /// <summary>
        /// Board name specified in recipe.
        /// </summary>
        public string BoardFullPath { get; set; }

        /// <summary>
        /// Recipe name specified in recipe.
        /// </summary>
        public string RecipeFullPath { get; set; }

        /// <summary>
        /// Flag if any board or sub-panel has a barcode fiducial.
        /// </summary>
        public bool BoardHasBarcodeFiducial { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="recipe">OIB Recipe object to inspect.</param>
        /// <param name="useLeftConveyorBoardInDuaySyncConveyorMode">If TRUE and dual Sync-conveyor, use left board information.</param>
        public VihBoardSummary(Recipe recipe, bool useLeftConveyorBoardInDuaySyncConveyorMode = false)
        {
            // Use the first board element of the selected conveyor.
            BoardElement boardElement = useLeftConveyorBoardInDuaySyncConveyorMode ? recipe.Board2Elements[0] : recipe.BoardElements[0];

            // Any side value other than Bottom is treated as top side.
            this.IsTopSide = boardElement.BoardSideProduced != BoardSideType.Bottom;
            this.BoardFullPath = boardElement.Board.FullPath;
            this.RecipeFullPath = recipe.FullPath;
            // Circuits are collected only from the produced side, while the barcode fiducial check
            // covers both sides of every board.
            var boardSide = this.IsTopSide ? boardElement.Board.TopSide : boardElement.Board.BottomSide;

            this.BoardHasBarcodeFiducial = this.AnalyseForBarcodeFiducial(recipe);

            this.Circuits = new List<string>();
            // The board side itself counts as a circuit only if it has at least one real
            // placement.
            if (this.HasPlacementContent(boardSide.PlacementList))
            {
                this.Circuits.Add(boardSide.Name);
            }

            // Go through all board levels.
            string parentPath = boardSide.Name;
            foreach (var panelMatrix in boardSide.ChildPanels.Values)
            {
                this.AddPanels(this.Circuits, parentPath, panelMatrix);
            }
        }

        #region Private methods

        /// <summary>
        /// Analyses all boards and sub-panels for a barcode fiducial.
        /// </summary>
        /// <param name="recipe">OIB recipe object.</param>
        /// <returns>TRUE if any barcode fuducial have been found.</returns>
        private bool AnalyseForBarcodeFiducial(Recipe recipe)
        {
            // Only BoardElements is scanned, even when the summary uses Board2Elements; elements
            // without a board are skipped.
            bool hasFiducial = false;
            foreach (var element in recipe.BoardElements)
            {
                if (element.Board != null)
                {
                    hasFiducial |= this.AnalyseBoardSideForBarcodeFiducial(element.Board.TopSide);
                    hasFiducial |= this.AnalyseBoardSideForBarcodeFiducial(element.Board.BottomSide);
                }
            }

            return hasFiducial;
        }

        /// <summary>
        /// Analyses the boardside for a barcode fiducial.
        /// </summary>
        /// <param name="boardSide">OIB boardside object.</param>
        /// <returns>TRUE if any barcode fuducial have been found.</returns>
        private bool AnalyseBoardSideForBarcodeFiducial(BoardSide boardSide)
        {
            // A fiducial marked Omit is ignored, as if absent.
            if (boardSide.BarcodeFiducial != null && boardSide.BarcodeFiducial.Omit == false)
            {
                return true;
            }

            return boardSide.ChildPanels.Values.Any(AnalyseSubPanelForBarcodeFiducials);
        }

        /// <summary>
        /// Analyses the sub-panels for a barcode fiducial.
        /// </summary>
        /// <param name="panelMatrix">OIB Sub-Panel matrix.</param>
        /// <returns>TRUE if any barcode fiducial has been found.</returns>
        private bool AnalyseSubPanelForBarcodeFiducials(PanelMatrix panelMatrix)
        {
            if (panelMatrix == null || panelMatrix.Panel == null)
            {
                return false;
            }

            if (panelMatrix.Panel.BarcodeFiducial != null && panelMatrix.Panel.BarcodeFiducial.Omit == false)
            {
                return true;
            }

            // Recursion stops at the first fiducial found, because Any short-circuits.
            return panelMatrix.Panel.ChildPanels.Values.Any(AnalyseSubPanelForBarcodeFiducials);
        }

        /// <summary>
        /// Indicates if a board shape or a sub panel shape has content.
        /// </summary>
        /// <param name="placementList">OIB placement list.</param>
        /// <returns>TRUE if any placement has a component and a shape and is not omitted.</returns>
        private bool HasPlacementContent(PlacementList placementList)
        {
            if (placementList == null)
            {
                return false;
            }

            // A placement counts only if it has a component and a shape and is not omitted; an
            // empty list gives false.
            return placementList.ComponentPlacements.Values.Any(cp => cp.Component != null && cp.ComponentShape != null && cp.Omit == false);
        }

        /// <summary>
        /// Recursive parsing of boards and sub panels.
        /// </summary>
        /// <param name="circuits">List of OIB boards or sub panels with content.</param>
        /// <param name="parentPath">Parent board or sub panel.</param>
        /// <param name="panelMatrix">Sub panel.</param>
        private void AddPanels(List<string> circuits, string parentPath, PanelMatrix panelMatrix)
        {
            if (panelMatrix == null)
            {
                return;
            }

            if (panelMatrix.Panel != null)
            {
                if (this.HasPlacementContent(panelMatrix.Panel.PlacementList))
                {
                    // Each panel position in the matrix gets its own circuit entry, e.g. a 2x3
                    // matrix with content adds six names under the parent path.
                    foreach (string name in panelMatrix.PanelNames.Values)
                    {
                        circuits.Add(parentPath + "/" + name);
                    }
                }

                // Go through all child panels.
                foreach (PanelMatrix child in panelMatrix.Panel.ChildPanels.Values)
                {
                    // Child panels are repeated for every row and column of this matrix, so each
                    // position's path is extended by its own name. A 2x2 matrix with one child
                    // matrix recurses four times.
                    for (int c = 0; c < panelMatrix.Columns; c++)
                    {
                        for (int r = 0; r < panelMatrix.Rows; r++)
                        {
                            this.AddPanels(circuits, parentPath + "/" + panelMatrix.GetName(r, c), child);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
