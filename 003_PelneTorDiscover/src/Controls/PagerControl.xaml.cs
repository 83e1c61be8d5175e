/*
 * Binds the pager's buttons, page list and page-size list to the pager view model while the view
 * is active, releasing each binding on deactivation.
 */
using System.Reactive.Disposables;

namespace PelneTor.Discover.Controls
{
    /// <summary>Page back/forward, page choice and page size of a <see cref="ViewModels.PagerViewModel"/>.</summary>
    public partial class PagerControl
    {
        public PagerControl()
        {
            InitializeComponent();
            this.WhenActivated(d =>
            {
                this.BindCommand(ViewModel, x => x.BackCommand, x => x.BtnBack).DisposeWith(d);
                this.BindCommand(ViewModel, x => x.ForwardCommand, x => x.BtnForward).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.PageList, x => x.CmbPage.ItemsSource).DisposeWith(d);
                // SelectedItem is an object, so any non-int selection, such as null while the list
                // is replaced, becomes a null page.
                this.Bind(ViewModel, x => x.CurrentPage, x => x.CmbPage.SelectedItem, p => (object)p, o => o as int?).DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.MaxPage, x => x.LblMaxPage.Text, p => $"of {p}").DisposeWith(d);
                this.OneWayBind(ViewModel, x => x.PageSizes, x => x.CmbPageSize.ItemsSource).DisposeWith(d);
                // PageSize isn't nullable, so a non-int selection falls back to the view model's
                // current size instead of overwriting it.
                this.Bind(ViewModel, x => x.PageSize, x => x.CmbPageSize.SelectedItem, s => (object)s, o => o as int? ?? ViewModel.PageSize).DisposeWith(d);
            });
        }
    }
}
