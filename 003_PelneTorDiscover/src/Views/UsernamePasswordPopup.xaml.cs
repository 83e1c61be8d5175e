/*
 * A ReactiveUI dialog where the user enters one username and password to apply to the devices
 * listed in a grid, triggered by the view model's command. All bindings are created when the
 * window activates and disposed when it deactivates. The password is synced by hand in both
 * directions because WPF's PasswordBox.Password cannot be data-bound.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using PelneTor.Discover.ViewModels;
using PelneTor.Discover.ViewModels.Operations;
using ReactiveUI;
using Splat;

namespace PelneTor.Discover.Views
{
    public partial class UsernamePasswordPopup : ReactiveWindow<UsernamePasswordViewModel>
    {
        public UsernamePasswordPopup(UsernamePasswordViewModel vm)
        {
            InitializeComponent();
            // The view model is assigned before WhenActivated so the bindings below have a source.
            ViewModel = vm;

            this.WhenActivated(disposed =>
            {
                this.OneWayBind(ViewModel, x => x.SetAllCommand, x => x.SetAllButton.Command)
                    .DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.DeviceView.View, x => x.DevicesGrid.ItemsSource)
                    .DisposeWith(disposed);
                
                this.Bind(ViewModel, x => x.SetAllUsername, x => x.SetAllUserBox.Text)
                    .DisposeWith(disposed);
                
                ViewModel.WhenAnyValue(x => x.SetAllPassword)
                    .ObserveOnDispatcher()
                    .Subscribe(x =>
                    {
                        // Skipping equal values stops a loop: setting Password raises
                        // PasswordChanged, which writes back to the view model, which would emit
                        // again.
                        if(SetAllPasswordBox.Password != x)
                           SetAllPasswordBox.Password = x;
                    }).DisposeWith(disposed);
                
                Observable.FromEventPattern<RoutedEventArgs>(SetAllPasswordBox, "PasswordChanged")
                    .ObserveOnDispatcher()
                    .Subscribe( _ =>
                    {
                        ViewModel.SetAllPassword = SetAllPasswordBox.Password;
                    }).DisposeWith(disposed);
                
                Observable.FromEventPattern<EventArgs>(CloseButton, "Click")
                    .Subscribe(_ => Close())
                    .DisposeWith(disposed);
                
            });
        }

        /// <summary>
        /// Resolves the view model from Splat's service locator.
        /// </summary>
        public UsernamePasswordPopup() : this(Locator.Current.GetService<UsernamePasswordViewModel>())
        {
            
        }
    }
}
