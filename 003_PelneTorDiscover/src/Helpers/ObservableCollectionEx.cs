/*
 * Wraps an observable collection so that a batch of changes can be made while collection-change
 * events are held back, then announced as one Reset once suppression is switched off.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace PelneTor.Discover.Helpers
{
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
        private bool _notificationSuppressed;
        private bool _suppressNotification;

        public bool SuppressNotification
        {
            get => _suppressNotification;
            set
            {
                if (_suppressNotification != value)
                {
                    // The field is cleared before the Reset is raised so that the override lets
                    // that Reset through instead of swallowing it.
                    _suppressNotification = value;
                    if (!_suppressNotification)
                    {
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction
                            .Reset));
                        _notificationSuppressed = false;
                    }
                }
            }
        }


        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (SuppressNotification)
            {
                _notificationSuppressed = true;
                return;
            }

            base.OnCollectionChanged(e);
        }
    }
}
