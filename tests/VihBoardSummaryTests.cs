/*
 * Checks that VihBoardSummary turns a recipe's produced board side into circuit paths, the side
 * flag, the board and recipe paths, and whether the board has a barcode fiducial. Panel matrices
 * are nested to test the path order and to confirm that empty or panel-less matrices are skipped.
 * The second half covers the left board, reached through the extra constructor flag.
 */
using Cyretix.As.Oib.Client.CustomExtensions;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using Xunit;
using BoardSideType = Cyretix.As.Oib.SiplacePro.Proxy.Business.Types.BoardSide;

namespace Tests
{
    public class VihBoardSummaryTests
    {
        [Fact]
        public void SummaryListsCircuitsOfProducedSideAndEveryPanelPosition()
        {
            // Top side with two panel positions (rows), each holding a child matrix of two
            // positions, and a child matrix whose only placement is omitted; a matrix without a panel.
            var component = LineWorld.NewComponent(1);
            // A single row with two columns, named "a" and "b", that becomes the inner level under
            // each outer position.
            var inner = Matrix(1, 2, LineWorld.Placements(component), "a", "b");
            var empty = Matrix(1, 1, LineWorld.Placements(component), "x");
            // The only placement is omitted, so this matrix contributes no circuits.
            empty.Panel.PlacementList.ComponentPlacements["R1"].Omit = true;
            // Two rows named "1" and "2"; both child matrices hang off this panel, so they repeat
            // under each row.
            var outer = Matrix(2, 1, LineWorld.Placements(component), "1", "2");
            outer.Panel.ChildPanels.Add("Inner", inner);
            outer.Panel.ChildPanels.Add("Empty", empty);
            var recipe = LineWorld.NewRecipe("Recipe", LineWorld.Placements(component), null);
            Board board = recipe.BoardElements[0].Board;
            board.TopSide.ChildPanels.Add("Outer", outer);
            // A matrix without a panel adds nothing to the expected circuits.
            board.TopSide.ChildPanels.Add("NoPanel", new PanelMatrix { Rows = 1, Columns = 1 });
            inner.Panel.BarcodeFiducial = new BarcodeFiducial();

            var summary = new VihBoardSummary(recipe);
            // The expected paths go level by level: the side, then every outer position, then
            // every inner position under each outer one.
            Assert.Equal(new[] { "Top", "Top/1", "Top/2", "Top/1/a", "Top/1/b", "Top/2/a", "Top/2/b" }, summary.Circuits);
            Assert.True(summary.IsTopSide);
            Assert.Equal("BoardRecipe", summary.BoardFullPath);
            Assert.Equal("Recipe", summary.RecipeFullPath);
            Assert.True(summary.BoardHasBarcodeFiducial);

            // Once the inner panel's only fiducial is omitted, the flag turns false, which shows
            // that omitted fiducials do not count.
            inner.Panel.BarcodeFiducial.Omit = true;
            Assert.False(new VihBoardSummary(recipe).BoardHasBarcodeFiducial);
            // A fiducial on the bottom side sets the flag again, even though the recipe produces
            // the top side.
            board.BottomSide.BarcodeFiducial = new BarcodeFiducial();
            Assert.True(new VihBoardSummary(recipe).BoardHasBarcodeFiducial);

            // The left board's produced bottom side has a placement without a shape only.
            var leftPlacements = LineWorld.Placements(component);
            leftPlacements.ComponentPlacements["R1"].ComponentShape = null;
            var left = new Board { FullPath = "LeftBoard", TopSide = new BoardSide { Name = "LeftTop" }, BottomSide = new BoardSide { Name = "LeftBottom", PlacementList = leftPlacements } };
            recipe.Board2Elements.Add(new BoardElement { Board = left, BoardSideProduced = BoardSideType.Bottom });
            // The true flag reads Board2Elements, whose produced bottom side sets IsTopSide to
            // false.
            var leftSummary = new VihBoardSummary(recipe, true);
            Assert.False(leftSummary.IsTopSide);
            Assert.Equal("LeftBoard", leftSummary.BoardFullPath);
            // The bottom side's only placement has no shape, so it yields no circuits, not even
            // the side itself.
            Assert.Empty(leftSummary.Circuits);
        }

        /// <summary>
        /// Registers the names under keys 0 upward in argument order.
        /// </summary>
        private static PanelMatrix Matrix(int rows, int columns, PlacementList placements, params string[] names)
        {
            var matrix = new PanelMatrix { Rows = rows, Columns = columns, Panel = new Panel { PlacementList = placements } };
            for (int i = 0; i < names.Length; i++)
            {
                matrix.PanelNames.Add(i, names[i]);
            }
            return matrix;
        }
    }
}
