/*
 * Carries a string-to-string image map that can be set only at construction, through init.
 */
using System.Collections.Generic;

namespace Quaratia.Mivitor.RPToMivitor;

internal class ExportContext
{
    public Dictionary<string, string> ImageMap { get; init; }
}
