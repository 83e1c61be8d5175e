/*
 * Base for screens that let the user pick output channels across several devices and then run an
 * operation on them. Only devices exposing audio outputs with at least one channel accepted by
 * includeInList become OutputDeviceViewModels, whose rows are flattened into FlatSelectors. A
 * global tri-state SelectAll sits above each device's SelectAll, which sits above the rows, and
 * changes travel both down and up. ExecuteCommand passes the selected channels to the subclass's
 * PerformActionAsync and is enabled only while any row is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Outputs
{
    public abstract class OutputSelectionViewModel : ReactiveObject
    {
        //  Device Headers

        public List<OutputViewModel> FlatSelectors { get; }

        //  Device List

        public List<OutputDeviceViewModel> DeviceSelectors { get; }

        //  Execute

        public ReactiveCommand<Unit, Unit> ExecuteCommand { get; }

        [Reactive]
        public string CommandText { get; set; }

        [Reactive]
        public string OperationText { get; set; }

        /// <summary>
        /// Implemented by subclasses; it receives the channels that are selected at the moment
        /// ExecuteCommand runs.
        /// </summary>
        protected abstract Task PerformActionAsync(IEnumerable<IOutputChannel> channels);

        //  Select All/Deslect/Select None
        
        [Reactive]
        public bool? SelectAll { get; set; }

        readonly ObservableAsPropertyHelper<string> _selectAllTextHelper;
        public string SelectAllText
        {
            get { return _selectAllTextHelper.Value; }
        }

        [Reactive]
        public int SelectionCount { get; set; }
        
        protected OutputSelectionViewModel(IEnumerable<IDevice> devices, Predicate<IOutputChannel> includeInList)
        {
            CommandText = "Execute";
            OperationText = "Operation";

            //  Channels

            DeviceSelectors  = devices
                .OfType<IHasAudioOutputs<IAudioOutputChannel>>()
                .Where(z => z.Channels.Any(c => includeInList(c)))
                .Select(d=> new OutputDeviceViewModel(d, includeInList))
                .ToList();

            
            // These are the same row objects held by the device view models, so a selection made
            // through either path shares one state.
            FlatSelectors = DeviceSelectors
                .SelectMany(d => d.Outputs)
                .Where(o=>includeInList( o.Channel))
                .ToList();


            

            // Merges every row's IsSelected stream and re-checks whether any row is selected on
            // each change, which gates ExecuteCommand.
            var outputsSelected = FlatSelectors
                .Select(output => output.WhenAnyValue(o => o.IsSelected))
                .ToList()
                .CombineLatest(_ => FlatSelectors.Any(s => s.IsSelected));

            ExecuteCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // The selection is read when the command executes, not when it became enabled.
                var channels = FlatSelectors.Where(s => s.IsSelected).Select(s => s.Channel);
                await PerformActionAsync(channels);
            }, outputsSelected);

            //  Select all/deselect/select none

            _selectAllTextHelper = this.WhenAnyValue(s => s.SelectAll)
                .Select(s => s == false ? "Select All" : "Select None")
                .ToProperty(this, v => v.SelectAllText);

            // For example, if one device is fully selected and another has nothing selected, the
            // device states are true and false, so SelectAll becomes null.
            foreach (var d in DeviceSelectors)
            {
                d.WhenAnyValue(s => s.SelectAll)
                    .Subscribe(_ =>
                    {
                        // A device in the mixed null state fails both checks, so any partly
                        // selected device makes the global state null.
                        if (DeviceSelectors.All(s=>s.SelectAll.GetValueOrDefault()))
                            SelectAll = true;
                        else if (DeviceSelectors.All(s=>s.SelectAll == false))
                            SelectAll = false;
                        else
                            SelectAll = null;
                    });

                foreach (var output in d.Outputs)
                {
                    output.WhenAnyValue(s => s.IsSelected)
                        .Subscribe(_ =>
                        {
                            // The count is rebuilt over every row across all devices on each
                            // change rather than adjusted step by step.
                            SelectionCount = DeviceSelectors.SelectMany(s => s.Outputs).Count(o => o.IsSelected);
                        });
                }
            }

            // True or false is pushed to each device, and each device passes it on to its rows.
            // Null comes from a mixed state and changes nothing, so partial selections survive.
            this.WhenAnyValue(s => s.SelectAll)
                .Subscribe(s =>
                {
                    if (s == true)
                    {
                        foreach (var d in DeviceSelectors)
                        {
                            d.SelectAll = true;
                        }
                    }
                    else if (s == false)
                    {
                        foreach (var d in DeviceSelectors)
                        {
                            d.SelectAll = false;
                        }
                    }
                });
        }
    }
}
