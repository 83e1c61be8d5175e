/*
 * Defines the contract for device operations shown as buttons or menu items, and a reactive base
 * class that ties a command's enabled state to the current device selection. Assigning
 * OperableDevices recomputes IsValid through the overridable IsValidInternal. Command observes
 * IsValid and, when run, passes whatever list is current to PerformOperationAsync. The popup
 * subclass implements that method by building windows from a factory and showing them modally,
 * side by side, or one at a time. In the one-at-a-time case it waits for the window to close and
 * then refreshes the devices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PelneTor.Discover.Resources;
using PelneTor.Discover.Resources.Icons.Svg;
using PelneTor.Discover.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
namespace PelneTor.Discover.Operations
{

    public interface IDiscoverOperation
    {
        /// <summary>
        /// Gets the named command for this item.
        /// </summary>
        String ButtonCaption { get;  }
        /// <summary>
        /// Gets the named command for this item.
        /// </summary>
        String MenuCaption { get;  }
        /// <summary>
        /// Gets the hint for this option, if any
        /// </summary>
        String Hint { get; }
        /// <summary>
        /// Gets the Command associated with this operation.
        /// </summary>
        ICommand Command { get; }
        /// <summary>
        /// Gets the normal display color (button color) of this member.
        /// </summary>
        Brush NormalColorBrush { get; }

        /// <summary>
        /// Gets a monochome Icon for this command, if any.
        /// </summary>
        SingleColorSvgImage Icon { get; }

        IList<DeviceViewModel> OperableDevices { get; set; }

    }

    public abstract class DiscoverOperation : ReactiveObject, IDiscoverOperation
    {

        /// <summary>
        /// Lock shared with WPF through EnableCollectionSynchronization, so Options can be changed
        /// off the UI thread while it is bound.
        /// </summary>
        private readonly object _optionLocker = new object();

        public ObservableCollection<IDiscoverOperationOption> Options { get; } = new ObservableCollection<IDiscoverOperationOption>();

        protected DiscoverOperation()
        {
            // The backing field is assigned directly, so IsValid keeps its default false until
            // OperableDevices is first set.
            _operableDevices = new List<DeviceViewModel>();
            BindingOperations.EnableCollectionSynchronization(Options, _optionLocker);
            var whenValid = this.WhenAnyValue(x => x.IsValid);
            // Command can execute only while IsValid is true. It reads OperableDevices when it
            // runs, not at construction.
            Command = ReactiveCommand.CreateFromTask(
                async () =>
                   await PerformOperationAsync(OperableDevices).ConfigureAwait(false),
                whenValid
            );
        }

        /// <summary>
        /// The command associated with this operation. 
        /// </summary>
        public ReactiveCommand<Unit, bool> Command { get; }

        public abstract string ButtonCaption { get;  }

        public abstract string Hint { get;  }

        private IList<DeviceViewModel> _operableDevices;
        public IList<DeviceViewModel> OperableDevices
        {
            get => _operableDevices;
            set
            {
                _operableDevices = value;
                // Validity is recomputed only on assignment. Changing the existing list in place
                // leaves IsValid stale, so callers must assign a list to revalidate.
                IsValid = IsValidInternal(value); 
            }
        }

        [Reactive]
        public bool IsValid { get; private set; }

        ICommand IDiscoverOperation.Command => Command;

        public virtual Color NormalColor => (Color)System.Windows.Application.Current.Resources["Blue2"];

        /// <summary>
        /// A new brush is created on each read.
        /// </summary>
        public Brush NormalColorBrush => new SolidColorBrush(NormalColor);

        public virtual string MenuCaption => ButtonCaption;

        public virtual SingleColorSvgImage Icon => null;


        [Reactive]
        public bool IsChecked { get; set; }

        public abstract Task<bool> PerformOperationAsync(IList<DeviceViewModel> operableDevices);

        /// <summary>
        /// Default rule: at least one device must be selected.
        /// </summary>
        protected virtual bool IsValidInternal(System.Collections.Generic.IList<DeviceViewModel> operableDevices)=> operableDevices.Count > 0; 
    }

    public abstract class PopupDiscoverOperation<TPopupWindow> :DiscoverOperation where TPopupWindow : System.Windows.Window
    {
        protected PopupDiscoverOperation(Func<IEnumerable<DeviceViewModel>, IList<TPopupWindow>> popupFactory)
        {
            PopupFactory = popupFactory;
            // ShowParallel is also left false, so subclasses that change neither flag get the
            // one-popup-at-a-time path.
            ShowModal = false;
        }
        private Func<IEnumerable<DeviceViewModel>, IList<TPopupWindow>> PopupFactory { get; }


        public override string MenuCaption => ButtonCaption + "...";
        private TPopupWindow CurrentPopup { get; set; }
        protected bool ShowModal { get; set; }

        protected bool ShowParallel { get; set; }

        /// <summary>
        /// Returns true when the factory produced at least one window and it was shown. Returns
        /// false when the operation is invalid or the factory returns no windows.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> PerformOperationAsync(IList<DeviceViewModel> operableDevices)
        {
            if(IsValid)
            { 
                int count = 0;
                foreach (var window in PopupFactory(operableDevices))
                {
                    if (ShowModal)
                    {
                        // Modal path: owned by the main window, and ShowDialog blocks until the
                        // user closes it.
                        window.Owner = PelneTor.Discover.Views.MainWindow.Instance;
                        window.Topmost = true;
                        window.ShowInTaskbar = false;
                        window.ShowDialog();
                        count++;
                    }
                    else
                    {
                        window.Owner = null;
                        window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                        window.Topmost = false;
                        window.ShowActivated = true;
                        if (ShowParallel)
                        {
                            window.Show();
                        }
                        else
                        {
                            // Only one popup per operation instance is tracked, so a previous one
                            // is closed before the new one replaces it.
                            if (CurrentPopup != null) CurrentPopup.Close();
                            CurrentPopup = window;

                            CurrentPopup.Show();
                            // The flag is set by the Closed handler and polled every five seconds
                            // below. The task therefore finishes up to five seconds after the
                            // window closes.
                            bool closed = false;
                            // After closing, each device's properties are refreshed in turn,
                            // awaiting one before the next.
                            CurrentPopup.Closed += async (s, e) =>
                            {
                                closed = true;
                                foreach (var device in operableDevices)
                                {
                                   await device.RefreshAllPropertiesCommand.Execute();

                                }

                            };

                            while (!closed) await Task.Delay(TimeSpan.FromSeconds(5));
                        }
                        // In the sequential path this is reached only after the window has closed.
                        count++;
                    }
                }
                return count > 0;
            }
            return false;
        }

    }
}
