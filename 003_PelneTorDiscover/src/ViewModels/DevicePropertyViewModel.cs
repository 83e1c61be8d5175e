/*
 * Base for device property view models, which expose their value as display text.
 */
using ReactiveUI;
using System;

namespace PelneTor.Discover.ViewModels
{
    public abstract class DevicePropertyViewModel : ReactiveObject, IComparable
    {
        public abstract string ValueString { get; }
        public virtual int CompareTo(object obj)
        {
            // Returns 0, so instances compare as equal unless a derived class overrides this.
            return default;
        }
    }
}
