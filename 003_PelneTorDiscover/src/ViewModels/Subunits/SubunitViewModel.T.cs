/*
 * Ties a subunit view model to the ISubunit type it presents.
 */
using Evvofen.ObvoRa.Devices;

namespace PelneTor.Discover.ViewModels.Subunits
{
    public abstract class SubunitViewModel<TSubUnit> : SubunitViewModel where TSubUnit : ISubunit
    {
    }
}
