using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Top of the document; images and symbol masters are shared through these maps.
    /// </summary>
    internal class Root {
        public Scene Scene { get; set; }

        /// <summary>
        /// Mapping from symbol master IDs to items.
        /// </summary>
        public Dictionary<string, SymbolMaster> Masters { get; set; }

        /// <summary>
        /// Mapping from SHA-1 hashes to valid data URIs.
        /// </summary>
        public Dictionary<string, string> ImageMap { get; set; }
    }
}
