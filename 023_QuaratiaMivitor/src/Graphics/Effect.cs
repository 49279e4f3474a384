/*
 * Base record for a visual effect: its kind and whether it is switched on.
 */
using System;

namespace Quaratia.Mivitor.Graphics {
    internal class Effect {
        public EffectType Type { get; set; }
        public bool Enabled { get; set; }
    }
}
