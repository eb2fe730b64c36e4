/*
 * Holds an immutable pairing of an integer index with a display label, set once in the
 * constructor.
 */
using System.Collections.Generic;using System.Collections.ObjectModel;
namespace GalsaVia.QoLTweaks.Core{
internal readonly struct ChalkboardCatalogEntry{internal ChalkboardCatalogEntry(int index,string label){Index=index;Label=label;}internal int Index{get;}internal string Label{get;}}
}
