/*
 * Shape that refers to a symbol master by its MasterId string.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class SymbolShape : Shape {
        public string MasterId { get; set;  }
    }
}
