/*
 * Wraps the caller's list of per-channel level view models as passed, plus a CommandText string
 * that raises change notifications when set.
 */
using System.Collections.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Operations
{
    public class SetChannelLevelsViewModel : ReactiveObject
    {
        public List<SetChannelLevelViewModel> Channels { get; }

        public SetChannelLevelsViewModel(List<SetChannelLevelViewModel> channels)
        {
            Channels = channels;
        }

        [Reactive]
        public string CommandText {get;set;}
    }
}
