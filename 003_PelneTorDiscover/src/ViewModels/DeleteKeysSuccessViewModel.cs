/*
 * Declares a view model with no members of its own.
 */
using ReactiveUI;

namespace PelneTor.Discover.ViewModels
{
    public class DeleteKeysSuccessViewModel : ReactiveObject
    {
    }
}
