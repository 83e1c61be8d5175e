/*
 * Common base for subunit view models, each supplying its own sort key.
 */
using ReactiveUI;

namespace PelneTor.Discover.ViewModels.Subunits
{
    public abstract class SubunitViewModel : ReactiveObject
    {
        public abstract string SortString { get; }
    }    
}
