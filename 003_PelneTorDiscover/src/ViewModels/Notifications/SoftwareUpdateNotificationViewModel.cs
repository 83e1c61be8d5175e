/*
 * Shows on-screen notifications. The base class records the local time each notification is
 * created and holds its short and long description. The software-update notification's click
 * command builds a SoftwareUpdateViewModel from the notification's current version and description
 * values. It then opens an update popup owned by the main window, so those values are read at
 * click time, not when the notification is built.
 */
using System;
using System.Reactive;
using PelneTor.Discover.Views;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelneTor.Discover.ViewModels.Notifications
{
    public class SoftwareUpdateNotificationViewModel : NotificationViewModel
    {
        public SoftwareUpdateNotificationViewModel()
        {
            ClickAction = ReactiveCommand.Create(() =>
            {
                var viewModel = new SoftwareUpdateViewModel(null)
                {
                    NewVersion = Version,
                    CurrentVersion = CurrentVersion,
                    ShortDescription = ShortDescription,
                    Description = Description
                };
                
                var window = new SoftwareUpdatePopup
                {
                    ViewModel = viewModel,
                    Owner = MainWindow.Instance
                };
                
                window.Show();
            });
        }
        
        public override ReactiveCommand<Unit, Unit> ClickAction { get; }
        
        [Reactive] public string Version { get; set; }
        [Reactive] public string CurrentVersion { get; set; }
    }

    public abstract class NotificationViewModel : ReactiveObject
    {
        protected NotificationViewModel()
        {
            // Set once in the constructor, with no setter, so it marks creation time rather than
            // display or click time.
            TimeOccurred = DateTime.Now;
        }

        public DateTime TimeOccurred { get; }
        
        [Reactive] public string ShortDescription { get; set; }
        [Reactive] public string Description { get; set; }
        
        public abstract ReactiveCommand<Unit, Unit> ClickAction { get; }
    }
}
