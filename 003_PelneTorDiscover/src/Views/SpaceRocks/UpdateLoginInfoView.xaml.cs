/*
 * Binds the new username, the changed and refused counts and the set-login command while the view
 * is active. The two password boxes copy each change into NewPassword and ConfirmPassword from
 * construction on. Changes made while no view model is set are dropped.
 */
using System.Reactive.Disposables;

namespace PelneTor.Discover.Views.SpaceRocks
{
    /// <summary>Changes the login of the devices (<see cref="ViewModels.UpdateLoginInfoViewModel"/>).</summary>
    public partial class UpdateLoginInfoView
    {
        public UpdateLoginInfoView()
        {
            InitializeComponent();
            EdtPassword.PasswordChanged += (_, _) => { if (ViewModel != null) ViewModel.NewPassword = EdtPassword.Password; };
            EdtConfirm.PasswordChanged += (_, _) => { if (ViewModel != null) ViewModel.ConfirmPassword = EdtConfirm.Password; };
            this.WhenActivated(d =>
            {
                this.Bind(ViewModel, x => x.NewUsername, x => x.EdtUsername.Text).DisposeWith(d);
                this.WhenAnyValue(x => x.ViewModel.AuthorizedCount, x => x.ViewModel.IncorrectCredentialsCount, (a, i) => $"Changed: {a}  Refused: {i}")
                    .BindTo(this, x => x.LblCounts.Text).DisposeWith(d);
                this.BindCommand(ViewModel, x => x.SetLoginInfoCommand, x => x.BtnSet).DisposeWith(d);
            });
        }
    }
}
