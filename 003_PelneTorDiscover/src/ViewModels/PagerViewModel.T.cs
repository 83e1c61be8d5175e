/*
 * Pages a read-only source collection of T into PagedItemsSource, which views bind to. The
 * constructor keeps ObjectCount equal to the source count, which drives the base class
 * subscriptions that call CalculatePages. CalculatePages snapshots the source on the main-thread
 * scheduler, applies Filter, sorting and the page slice, then reconciles PagedItemsSource in place
 * with removes, inserts and moves rather than rebuilding it.
 */
using PelneTor.Discover.Controls;
using PelneTor.Discover.Helpers;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Windows.Data;

namespace PelneTor.Discover.ViewModels
{
    public class PagerViewModel<T> : PagerViewModel
    {
        private readonly object _pagedCollectionLocker = new();
        public ObservableCollectionEx<T> PagedItemsSource { get; } = new();

        public PagerViewModel(ReadOnlyObservableCollection<T> itemsSource, IEnumerable<Expression<Func<T, IComparable>>> sortMembers)
        {
            // Registers the lock so WPF can read and update PagedItemsSource under it when the
            // collection is touched from another thread.
            BindingOperations.EnableCollectionSynchronization(PagedItemsSource, _pagedCollectionLocker);
            // A value-type property such as x => x.Count is wrapped in a Convert to IComparable,
            // so the UnaryExpression is unwrapped to reach the member name; a body that is not a
            // member access throws InvalidCastException.
            SortSelectors = sortMembers.Select(s => (((MemberExpression)(s.Body is UnaryExpression u ? u.Operand : s.Body)).Member.Name, s.Compile())).ToList();
            ItemsSource = itemsSource;
            ((System.Collections.Specialized.INotifyCollectionChanged)itemsSource).CollectionChanged += (_, _) =>
            {
                // Every source change updates ObjectCount, which the base class throttles into a
                // recalculation.
                ObjectCount = itemsSource.Count;
            };
        }

        public Predicate<T> Filter { get; set; }

        public ReadOnlyObservableCollection<T> ItemsSource { get; }

        public override IEnumerable Items => ItemsSource;

        private List<(string PropertyName, Func<T, IComparable> ValueSelector)> SortSelectors { get; }

        private IComparable GetSortValue(object target, string sortMemberPath)
        {
            // When no selector matches the path, FirstOrDefault returns a default tuple whose null
            // ValueSelector yields null.
            if (target is T typedTarget)
                return SortSelectors.FirstOrDefault(s => s.PropertyName == sortMemberPath).ValueSelector?.Invoke(typedTarget);
            
            return null;
        }
        
        public override void CalculatePages(string sortMemberPath = null, DataGridSortDirection? sortDirection = null, int? pageSize = null, int? currentPage = null)
        {
            ///// INITIALIZE THE PAGED ITEMSOURCE
            //// INITIALIZE SORTING (in the paged collection)
            //// INITIALIZE THE PAGE COUNT/NUMBER
            //// INITIALIZE PAGINATION (on the object collection)

            if (sortMemberPath is null)
                sortMemberPath = SortMemberPath;
            // Arguments left null fall back to the current property values.
            sortDirection ??= SortDirection;
            pageSize ??= PageSize;
            currentPage ??= CurrentPage;

            RxApp.MainThreadScheduler.Schedule(() =>
            {
                try
                {
                    // The flag is reset in the finally block even if filtering, sorting or
                    // reconciling throws.
                    PagedItemsSource.SuppressNotification = true;
                    List<T> entries = ItemsSource.ToList();
                    if (Filter is not null)
                        entries = entries.Where(e => Filter(e)).ToList();
                    var entryCount = entries.Count();
                    // page count
                    var maxPage = (int)Math.Ceiling(entryCount / (double)pageSize.Value);
                    if (MaxPage != maxPage)
                        MaxPage = maxPage;

                    // On an empty result the page resets to 1; the remaining steps then run on an
                    // empty list.
                    if (entryCount == 0)
                    {
                        PagedItemsSource.Clear();
                        CurrentPage = 1;
                    }

                    if (!string.IsNullOrWhiteSpace(sortMemberPath))
                        entries = sortDirection == DataGridSortDirection.Ascending
                            ? entries.OrderBy(x => GetSortValue(x, sortMemberPath)).ToList()
                            : entries.OrderByDescending(x => GetSortValue(x, sortMemberPath)).ToList();

                    var count = entries.Count();
                    // The slice is taken only when at least one full page exists; with fewer
                    // entries than pageSize all of them are shown. Example: 250 entries, page 3,
                    // size 100 skips 200 and takes 50.
                    if (count >= pageSize)
                    {
                        var page = (currentPage ?? 2) - 1;
                        entries = entries.Skip(page * pageSize.Value).Take(pageSize.Value).ToList();
                    }
                    // Contains uses default equality for T, so items are matched by their Equals
                    // implementation.
                    var removeList = PagedItemsSource.Where(e => !entries.Contains(e)).ToList();
                    foreach (var item in removeList)
                        PagedItemsSource.Remove(item);
                    
                    // Stale items are already removed, so placing each entry at position i leaves
                    // the collection in the order of entries while keeping existing item
                    // instances.
                    for (var i = 0; i < entries.Count(); i++)
                    {
                        var item = entries[i];
                        var index = PagedItemsSource.IndexOf(item);
                        if (index < 0)
                            PagedItemsSource.Insert(i, item);
                        else if (index != i)
                            PagedItemsSource.Move(index, i);
                    }
                }
                finally
                {
                    PagedItemsSource.SuppressNotification = false;
                }
            });
        }
    }
}
