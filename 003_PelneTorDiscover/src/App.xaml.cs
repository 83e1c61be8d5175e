/*
 * Wires the discovery app together. The constructor registers each service as a lazy singleton in
 * the Splat locator, so none is built until first requested, and then registers the views found in
 * the app assembly. Startup opens the main window. The device discoverer registered here is the
 * mock one.
 */
using System.Windows;
using Evvofen.ObvoRa.Devices.Discovery;
using PelneTor.Discover.Repositories;
using PelneTor.Discover.Repositories.Mock;
using PelneTor.Discover.Repositories.Operations;
using PelneTor.Discover.Views;

namespace PelneTor.Discover
{
    public partial class App : Application
    {
        public App()
        {
            // The services MainViewModel pulls from the Splat locator.
            Locator.CurrentMutable.RegisterLazySingleton<IDeviceDiscoverer>(() => new MockDeviceDiscoverer());
            Locator.CurrentMutable.RegisterLazySingleton<INetworkAdapterRepository>(() => new LocalNetworkAdapterRepository());
            Locator.CurrentMutable.RegisterLazySingleton<IAppUpdateManager>(() => new SquirrelUpdateManager());
            Locator.CurrentMutable.RegisterLazySingleton<ICsvSerializer>(() => new CsvSerializer());
            Locator.CurrentMutable.RegisterLazySingleton<IDeviceFactory>(() => new ExtraObvoRaDeviceFactory());
            Locator.CurrentMutable.RegisterLazySingleton<IFirmwareRepository>(() => new OnlineFirmwareRepository());
            Locator.CurrentMutable.RegisterLazySingleton<IOperationsStore>(() => new OperationsStore());
            // The views that RoutedViewHost / ViewModelViewHost look up for their view models.
            Locator.CurrentMutable.RegisterViewsForViewModels(typeof(App).Assembly);
        }

        /// <summary>
        /// The registrations run in the constructor, so they are in place before this creates
        /// MainWindow and its view models resolve them.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
