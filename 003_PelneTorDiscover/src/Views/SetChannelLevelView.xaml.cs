/*
 * Code-behind for the control that edits one channel's level: once activated, it binds the view
 * model's name, level range, level, mute and enabled state to the labels, slider, text box,
 * checkboxes and grid, and every binding is released when the control deactivates.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;

namespace PelneTor.Discover.Views {
	/// <summary>
	/// Interaction logic for SetChannelLevelView.xaml
	/// </summary>
	public partial class SetChannelLevelView : ReactiveUserControl<ViewModels.Operations.SetChannelLevelViewModel>
	{
		public SetChannelLevelView()
		{
			InitializeComponent();
			// Each binding is added to the disposable passed here, so it lives only while the
			// control is active and a new set is made on each reactivation.
			this.WhenActivated(disposed => {
				this.OneWayBind(ViewModel, vm => vm.ChannelName, v => v.LblName.Text)
				    .DisposeWith(disposed);

				// The limits are rounded to whole numbers for the labels; a MaxLevel of 5.6 shows
				// as 6db.
				this.OneWayBind(ViewModel, vm => vm.MaxLevel, v => v.LblMax.Text, m => $"{Math.Round(m)}db")
				    .DisposeWith(disposed);

				this.OneWayBind(ViewModel, vm => vm.MaxLevel, v => v.LevelSlider.Maximum)
				    .DisposeWith(disposed);

				this.OneWayBind(ViewModel, vm => vm.MinLevel, v => v.LevelSlider.Minimum)
				    .DisposeWith(disposed);

				// Two-way: dragging the slider writes Level, and a new Level moves the slider,
				// which stays inside the Minimum and Maximum bound above.
				this.Bind(ViewModel, vm => vm.Level, v => v.LevelSlider.Value).DisposeWith(disposed);

				this.OneWayBind(ViewModel, vm => vm.MinLevel, v => v.LblMin.Text, m => $"{Math.Round(m)}dB").DisposeWith(disposed);

				// Because the fourth argument is a signal observable, text typed into EdtValue is
				// copied back to Level only when ObservableHelpers.TextEntered emits, not on each
				// keystroke.
				this.Bind(ViewModel, vm => vm.Level, v => v.EdtValue.Text, PelneTor.Discover.Helpers.ObservableHelpers.TextEntered(this.EdtValue)).DisposeWith(disposed);

				this.Bind(ViewModel, vm => vm.Mute, v => v.ChkMute.IsChecked).DisposeWith(disposed);
				// Mute is nullable; a null value hides the mute checkbox completely instead of
				// showing it unchecked.
				this.OneWayBind(ViewModel, vm => vm.Mute, v => v.ChkMute.Visibility, (m) => !m.HasValue ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposed);

				this.Bind(ViewModel, vm => vm.IsEnabled, v => v.ChkEnabled.IsChecked).DisposeWith(disposed);
				this.OneWayBind(ViewModel, vm => vm.IsEnabled, v => v.GrdLevel.IsEnabled).DisposeWith(disposed);
				// As with Mute, a null IsEnabled collapses the checkbox, and the level grid is
				// turned on or off by the same value.
				this.OneWayBind(ViewModel, vm => vm.IsEnabled, v => v.ChkEnabled.Visibility, (e) => !e.HasValue ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposed);
			});
		}


	}
}
