/*
 * Drives the login overlay of the device window from its view model while active: username, error
 * text, counts, device list, and the login and set-password commands. The three password boxes are
 * wired once at construction instead. Each change is copied only if a view model is set then, and
 * earlier typing is not copied later. MustChangePassword switches between the login panel and the
 * change-password panel.
 */
using System.Reactive.Disposables;
using System.Windows;

namespace PelneTor.Discover.Views.SpaceRocks
{
    /// <summary>The login overlay of the device window; after a login with a default password it asks for a new one.</summary>
    public partial class DevicesLoginView
    {
        public DevicesLoginView()
        {
            InitializeComponent();
            // Password boxes don't bind: each change goes to the view model.
            EdtPassword.PasswordChanged += (_, _) => { if (ViewModel != null) ViewModel.Password = EdtPassword.Password; };
            EdtNewPassword.PasswordChanged += (_, _) => { if (ViewModel != null) ViewModel.NewPassword = EdtNewPassword.Password; };
            EdtConfirmPassword.PasswordChanged += (_, _) => { if (ViewModel != null) ViewModel.ConfirmPassword = EdtConfirmPassword.Password; };
            this.WhenActivated(d =>
            {
                this.Bind(ViewModel, x => x.Username, x => x.EdtUsername.Text).DisposeWith(d);
                this.BindCommand(ViewModel, x => x.LoginCommand, x => x.BtnLogin).DisposeWith(d);
                this.BindCommand(ViewModel, x => x.SetPasswordCommand, x => x.BtnSetPassword).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.ErrorMessage, x => x.LblError.Text).DisposeWith(d);
                // Login is collapsed while a password change is required.
                this.OneWayBind(ViewModel, x => x.MustChangePassword, x => x.LoginPanel.Visibility, m => m ? Visibility.Collapsed : Visibility.Visible).DisposeWith(d);
                // No converter is given here, so ReactiveUI's boolean-to-visibility conversion
                // applies: true shows the change-password panel.
                this.OneWayBind(ViewModel, x => x.MustChangePassword, x => x.ChangePasswordPanel.Visibility).DisposeWith(d);
                // Rebuilt when either count changes, and also when the view model itself is
                // replaced, since both counts are read through ViewModel.
                this.WhenAnyValue(x => x.ViewModel.AuthorizedCount, x => x.ViewModel.UnauthorizedCount, (a, u) => $"Authorized: {a}  Refused: {u}")
                    .BindTo(this, x => x.LblCounts.Text).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.DevicesViewModels, x => x.DeviceList.ItemsSource).DisposeWith(d);
            });
        }
    }
}
