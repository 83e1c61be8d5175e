using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Evvofen.ObvoRa.Devices;
using MahApps.Metro.Controls;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Extensions;

namespace PelneTor.Discover.ViewModels.SpaceRocks
{
	/// <summary>
	/// A base class for view models, that provides the ability and metadata for multi-device operations
	/// </summary>
	public abstract class MultiDeviceViewModel : ReactiveObject
	{
        /// <summary>
        /// Reactive command to apply changes to the selected devices
        /// </summary>
		public ReactiveCommand<Unit, Unit> ApplyCommand { get; protected set; }

        /// <summary>
        /// Whether or not this view supports MultiDevice actions (has more than one item in the OperableObject collection)
        /// </summary>
		public bool IsMultiDevice { get; protected set; }

        /// <summary>
        /// Indicates whether the view model is applicable for multi device operations such as Select All or Select None
        /// </summary>
        [Reactive]
		public bool IsSelected { get; set; }
	}

	/// <summary>
	/// Applies one task to each device object and tracks each device's status.
	/// </summary>
	public class MultiDeviceViewModel<TDeviceObject> : MultiDeviceViewModel
	{
        /// <summary>
        /// Gets whether the apply button should appear
        /// </summary>
        public bool ShowButton { get; }
        
        /// <summary>
        /// Gets the list of operable device object tuples
        /// </summary>
        public IList<(DeviceViewModel, TDeviceObject)> OperableObjects { get; }

        public MultiDeviceViewModel(string operationDescription, IList<(DeviceViewModel, TDeviceObject)> operableObjects, Func<TDeviceObject, Task> applyTask, IObservable<bool>? canApply = null)
        {
            // If no condition, assume true
            canApply ??= Observable.Return(true);

            // Store the list of device objects provided
            OperableObjects = operableObjects ?? throw new ArgumentNullException(nameof(operableObjects));

            // This view is multi-device if more than one object is present in the list
            IsMultiDevice = OperableObjects.Count > 1;

            // The operation is enabled when it can be applied and this view is selected
            var operationEnabled = canApply.CombineLatest(this.WhenAnyValue(x => x.IsSelected)).Select(tuple => tuple.Item1 && tuple.Item2);

            // Without an apply task, ApplyCommand stays null, so callers must check ShowButton
            // before using it.
            ShowButton = applyTask != null;
            // If the apply task is specified, create the command for that task
            if (ShowButton)
            {
                // Enabled only while the latest canApply value and IsSelected are both true.
                // Nothing is enabled until canApply has emitted at least once.
                ApplyCommand = ReactiveCommand.CreateFromTask(async () => 
                {
                    // Devices are applied one at a time, in list order. An empty list completes
                    // without doing anything.
                    foreach (var (device, objectToConfigure) in OperableObjects)
                    {
                        // Each device gets its own try block, so one failure does not stop the
                        // remaining devices and never faults the command.
                        try
                        {
                            await applyTask(objectToConfigure);
                            device.Status = DeviceConnectionState.Connected;
                        }
                        catch
                        {
                            // Any exception marks the device Offline and reports "Error " followed
                            // by the operation description.
                            device.Status = DeviceConnectionState.Offline;
                            Messages.SendError($"Error {operationDescription}", device);
                        }
                    }
                },

                // And the observable to make it enabled according to the value provided
                operationEnabled);
            }
        }
	}
}
