/*
 * Presents one device's audio output channels as selectable rows with a tri-state select-all
 * toggle. The constructor keeps the toggle and the rows in sync in both directions. Setting
 * SelectAll to true or false pushes that value to every row, and any row change recomputes
 * SelectAll as true, false, or null for a mixed set. Setting SelectAll to null leaves the rows
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Evvofen.ObvoRa.Devices.Configuration.Channels.Outputs;
using Evvofen.ObvoRa.Devices.Generic;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Outputs
{
    public class OutputDeviceViewModel : ReactiveObject
    {
        //  Device
        public IHasAudioOutputs<IAudioOutputChannel> Device { get; }

        //  Outputs

        public List<OutputViewModel> Outputs { get; }

        public string DisplayString { get; }

        //  Select All/Deslect/Select None

        [Reactive]
        public bool? SelectAll { get; set; }

        readonly ObservableAsPropertyHelper<string> _selectAllTextHelper;
        public string SelectAllText
        {
            get { return _selectAllTextHelper.Value; }
        }

        public OutputDeviceViewModel(IHasAudioOutputs<IAudioOutputChannel> device, Predicate<IOutputChannel> includeInList)
        {
            Device = device;
            DisplayString = device.ToString();
            Outputs = device.Channels.Where(c => includeInList(c)).Select(c => new OutputViewModel(c)).ToList();
            
            // The text reads "Select All" only when SelectAll is false; true and the mixed null
            // state both show "Select None".
            _selectAllTextHelper = this.WhenAnyValue(v => v.SelectAll)
                .Select(s => s == false ? "Select All" : "Select None")
                .ToProperty(this, v => v.SelectAllText);

            this.WhenAnyValue(v => v.SelectAll)
                .Subscribe(a =>
                {
                    if (a == true)
                    {
                        foreach (var output in Outputs)
                        {
                            output.IsSelected = true;
                        }
                    }
                    else if (a == false)
                    {
                        foreach (var output in Outputs)
                        {
                            output.IsSelected = false;
                        }
                    }
                });

            // WhenAnyValue fires on subscription, so SelectAll gets its starting value here; with
            // three unselected rows it becomes false. The row updates feed SelectAll, whose
            // subscription writes the rows again. Rewriting an unchanged IsSelected raises no
            // change, so the loop settles.
            foreach (var output in Outputs)
            {
                output.WhenAnyValue(v => v.IsSelected)
                    .Subscribe(_ =>
                    {
                        if (Outputs.All(v => v.IsSelected))
                            SelectAll = true;
                        else if (Outputs.All(v => !v.IsSelected))
                            SelectAll = false;
                        else
                            SelectAll = null;
                    });
            }
        }
    }
}
