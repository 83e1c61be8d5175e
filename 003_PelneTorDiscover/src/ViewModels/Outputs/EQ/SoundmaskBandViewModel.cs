/*
 * Empty abstract base that adds nothing to ReactiveObject.
 */
using ReactiveUI;

namespace PelneTor.Discover.ViewModels.Outputs.EQ
{
    public abstract class SoundmaskBandViewModel : ReactiveObject
    {
        protected SoundmaskBandViewModel() { }
    }
}
