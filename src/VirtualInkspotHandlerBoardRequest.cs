/*
 * Plain data holder that carries a board gate keeper request and its result together with a recipe
 * full path.
 */
using www.siplace.com.OIB._2011._07.BoardGateKeeper.Contracts.Service;

namespace Cyretix.As.Oib.Client.CustomExtensions
{
    public class VirtualInkspotHandlerBoardRequest
    {
        public BoardRequestData BoardRequestData { get; set; }

        public BoardRequestResult BoardRequestResult { get; set; }

        public string RecipeFullPath { get; set; }
    }
}
