/*
 * Holds the paging and sorting state of a pageable list as reactive properties and exposes back
 * and forward commands over it. While activated, it rebuilds MaxPage and PageList when PageSize or
 * ObjectCount changes, resets to the first page, and calls CalculatePages after 0.25 s throttles.
 * This class's CalculatePages throws, so a derived type such as PagerViewModel<T> must override
 * it, and ObjectCount must be set by that type.
 */
using PelneTor.Discover.Controls;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using static System.TimeSpan;

namespace PelneTor.Discover.ViewModels
{
    public class PagerViewModel : ReactiveObject, IActivatableViewModel
    {
        protected PagerViewModel()
        {
            Items = new List<object>();
            //// defaults
            PageSize = 100;
            // Starting with [1] makes CurrentPage begin at 1.
            PageList = [1];
            PageSizes = [10, 25, 50, 100, 1000];
            //// pagination activator
            Activator = new();
            //// sorting
            SortDirections = new() { DataGridSortDirection.Ascending, DataGridSortDirection.Descending };
            //// paging
            CurrentPage = PageList.FirstOrDefault();
            // Back is enabled only while CurrentPage is above 1; a null CurrentPage compares false
            // and disables it. Forward is enabled only while CurrentPage is below MaxPage.
            BackCommand = ReactiveCommand.Create(() => --CurrentPage, this.WhenAnyValue(x => x.CurrentPage).Select(x => x > 1));
            //// if there comes a next page
            ForwardCommand = ReactiveCommand.Create(() => ++CurrentPage, this.WhenAnyValue(x => x.CurrentPage, x => x.MaxPage).Select(tuple => tuple.Item1 < tuple.Item2));
            // These subscriptions live only while the view model is activated and are disposed on
            // deactivation.
            this.WhenActivated(disposed =>
            {
                this.WhenAnyValue(c => c.PageSize, c => c.ObjectCount).Subscribe(tuple =>
                {
                    var (pageSize, objectCount) = tuple;
                    // A size below 10 is raised to 10; that assignment fires this subscription
                    // again, so this pass stops.
                    if (pageSize < 10)
                    {
                        PageSize = 10;
                        return;
                    }
                    if (objectCount > 0)
                    {
                        // Example: 250 objects with size 100 gives 2, the remainder 50 adds one
                        // page, and PageList becomes [1, 2, 3].
                        MaxPage = objectCount / pageSize;
                        if (objectCount % pageSize != 0)
                            MaxPage++;
                        PageList = Enumerable.Range(1, MaxPage).ToList();
                    }
                    else
                    {
                        MaxPage = 1;
                        PageList = [1];
                    }

                    // Any change of page size or object count moves back to the first page.
                    CurrentPage = PageList.FirstOrDefault();
                }).DisposeWith(disposed);

                // Throttle waits for 0.25 s of quiet and passes only the latest values, so a
                // page-size change and the page reset it causes lead to one CalculatePages call.
                this.WhenAnyValue(x => x.SortMemberPath, x => x.SortDirection, x => x.PageSize, x => x.CurrentPage)
                    .Throttle(FromSeconds(.25)).Subscribe(tuple =>
                    {
                        var (sortMemberPath, sortDirection, pageSize, currentPage) = tuple;
                        CalculatePages(sortMemberPath, sortDirection, pageSize, currentPage);
                    }).DisposeWith(disposed);
                // Uses the current property values, because CalculatePages falls back to them when
                // given no arguments.
                this.WhenAnyValue(x => x.ObjectCount).Throttle(FromSeconds(.25)).Subscribe(_ => CalculatePages()).DisposeWith(disposed);

                // MaxPage is also set by CalculatePages from the filtered count; a MaxPage of 0
                // there gives an empty PageList.
                this.WhenAnyValue(x => x.MaxPage)
                    .Subscribe(p => PageList = Enumerable.Range(1, p)
                        .ToList()).DisposeWith(disposed);
            });
        }

        /// <summary>
        /// Set by the derived class from its source count.
        /// </summary>
        [Reactive] public int ObjectCount { get; protected set; }

        public virtual IEnumerable Items { get; }

        public List<DataGridSortDirection> SortDirections { get; }

        [Reactive] public int? CurrentPage { get; set; }

        [Reactive] public int MaxPage { get; protected set; }

        [Reactive] public int PageSize { get; set; }

        [Reactive] public string SortMemberPath { get; set; }

        [Reactive] public DataGridSortDirection SortDirection { get; set; }

        [Reactive] public List<int> PageList { get; protected set; }

        [Reactive] public List<int> PageSizes { get; set; }

        public ReactiveCommand<Unit, int?> BackCommand { get; }
        public ReactiveCommand<Unit, int?> ForwardCommand { get; }

        public virtual void CalculatePages(string sortMemberPath = null, DataGridSortDirection? sortDirection = null, int? pageSize = null, int? currentPage = null)
        {
            // Overridden by PagerViewModel<T>; the throttled subscriptions call this, so a plain
            // base instance throws once activated.
            throw new InvalidOperationException("Use the generics");
        }

        public ViewModelActivator Activator { get; }
    }
}
