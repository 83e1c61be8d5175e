/*
 * Shows a software update notification: when the view activates, the view model's ClickAction
 * command is tied to the action button, and its two description texts flow one way into labels.
 */
using System.Reactive.Disposables;
using PelneTor.Discover.ViewModels.Notifications;
using ReactiveUI;

namespace PelneTor.Discover.Views.Notifications
{
    /// <summary>
    /// Closes the generic ReactiveUserControl over the notification view model, so the partial view
    /// class derives from a non-generic base.
    /// </summary>
    public class SoftwareUpdateNotificationViewBase : ReactiveUserControl<SoftwareUpdateNotificationViewModel>
    {
    }
    public partial class SoftwareUpdateNotificationView : SoftwareUpdateNotificationViewBase
    {
        public SoftwareUpdateNotificationView()
        {
            InitializeComponent();
            
            // The bindings are made on each activation and added to the disposable, so they are
            // torn down again on deactivation.
            this.WhenActivated(disposed =>
            {
                this.BindCommand(ViewModel, x => x.ClickAction, x => x.ActionButton).DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.ShortDescription, x => x.ShortDescriptionLabel.Text).DisposeWith(disposed);
                this.OneWayBind(ViewModel, x => x.Description, x => x.DescriptionLabel.Text).DisposeWith(disposed);
            });
        }
    }
}
