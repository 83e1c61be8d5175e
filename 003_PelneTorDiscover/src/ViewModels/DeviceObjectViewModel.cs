/*
 * Wraps a device object of any reference type in a reactive view model and lets callers read it
 * back as a more derived type.
 */
namespace PelneTor.Discover.ViewModels
{
    public class DeviceObjectViewModel<TDeviceObject> : ReactiveUI.ReactiveObject
        where TDeviceObject : class
    {
        public DeviceObjectViewModel(TDeviceObject deviceObject)
        {
            DeviceObject = deviceObject;
        }

        protected internal TDeviceObject DeviceObject { get; }

        public T CastDeviceObject<T>()
            where T : class, TDeviceObject
        {
            // Returns null instead of throwing when the wrapped object is not a T.
            return DeviceObject as T;
        }
    }
}
