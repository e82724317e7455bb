// Stand-in for the MAPS application's service locator: it makes the application's services, hands them out
// by their interface and registers itself with MapsServices, as the application does when it starts.
using System;
using System.Collections.Generic;
using System.IO;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels.Messaging;

namespace MapsHost
{
    public class ServiceLocator : IServiceLocator
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <param name="dataFolder">The folder that the acquired data goes to; the temporary folder when not given</param>
        public ServiceLocator(string dataFolder = null)
        {
            ApplicationService = new ApplicationService(dataFolder ?? Path.GetTempPath());

            Add<IEventAggregator>(EventAggregator);
            Add<IDispatcherService>(new DispatcherService());
            Add<ILayoutService>(Layout);
            Add<ILayerLockService>(LayerLocks);
            Add<ISystemLockService>(SystemLock);
            Add<ILicenseService>(new LicenseService());
            Add<ILayersManagerService>(LayersManager);
            Add<IApplicationService>(ApplicationService);
            Add<IDialogService>(Dialogs);
            Add<IDialogFactoryService>(new DialogFactoryService());
            Add<IGridDetectionService>(GridDetection);
            Add<IViewerObjectsService>(ViewerObjects);

            MapsServices.Register(this);
        }

        public EventAggregator EventAggregator { get; } = new EventAggregator();

        public LayoutService Layout { get; } = new LayoutService();

        public LayerLockService LayerLocks { get; } = new LayerLockService();

        public SystemLockService SystemLock { get; } = new SystemLockService();

        public LayersManagerService LayersManager { get; } = new LayersManagerService();

        public ApplicationService ApplicationService { get; }

        public DialogService Dialogs { get; } = new DialogService();

        public GridDetectionService GridDetection { get; } = new GridDetectionService();

        public ViewerObjectsService ViewerObjects { get; } = new ViewerObjectsService();

        public T GetService<T>()
        {
            return services.TryGetValue(typeof(T), out object service) ? (T)service : default(T);
        }

        private void Add<T>(T service)
        {
            services[typeof(T)] = service;
        }
    }
}
