// Stand-ins for the services of the MAPS application: plain working versions without windows or devices.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels.Messaging;

namespace MapsHost
{
    /// <summary>
    /// Runs the delegates on the calling thread, which stands in for the UI thread.
    /// </summary>
    public class DispatcherService : IDispatcherService
    {
        public void Invoke(Delegate method, params object[] args) => method.DynamicInvoke(args);

        public void BeginInvoke(Delegate method, params object[] args) => method.DynamicInvoke(args);
    }

    /// <summary>
    /// Hands each message to the subscribers that handle its type, through the given marshal.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly List<object> subscribers = new List<object>();

        public bool HandlerExistsFor(Type messageType)
        {
            lock (subscribers)
            {
                return subscribers.Any(subscriber => HandleMethods(subscriber, messageType).Any());
            }
        }

        public void Subscribe(object subscriber)
        {
            lock (subscribers)
            {
                if (!subscribers.Contains(subscriber))
                {
                    subscribers.Add(subscriber);
                }
            }
        }

        public void Unsubscribe(object subscriber)
        {
            lock (subscribers)
            {
                subscribers.Remove(subscriber);
            }
        }

        public void Publish(object message, Action<Action> marshal)
        {
            List<object> receivers;
            lock (subscribers)
            {
                receivers = subscribers.ToList();
            }

            foreach (object subscriber in receivers)
            {
                foreach (var handle in HandleMethods(subscriber, message.GetType()))
                {
                    marshal(() => handle.Invoke(subscriber, new[] { message }));
                }
            }
        }

        private static IEnumerable<System.Reflection.MethodInfo> HandleMethods(object subscriber, Type messageType)
        {
            return subscriber.GetType().GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHandle<>) && i.GetGenericArguments()[0].IsAssignableFrom(messageType))
                .Select(i => i.GetMethod(nameof(IHandle<object>.Handle)));
        }
    }

    public class LayoutService : ILayoutService
    {
        public bool TilesXYLocked { get; set; }

        public bool TileHFWLocked { get; set; }

        public bool TotalHFWLocked { get; set; }
    }

    public class LayerLockService : ILayerLockService
    {
        private readonly ConcurrentDictionary<Guid, LayerLock> locks = new ConcurrentDictionary<Guid, LayerLock>();

        public ILayerLock this[Guid layerGuid] => locks.GetOrAdd(layerGuid, guid => new LayerLock());
    }

    /// <summary>
    /// An exclusive lock on a layer, held until the object that WaitForExclusiveLock returns is disposed.
    /// </summary>
    public class LayerLock : ILayerLock
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public bool IsLocked => semaphore.CurrentCount == 0;

        public event EventHandler<LockChangedEventArgs> IsLockedChanged;

        public IDisposable WaitForExclusiveLock(TimeSpan timeout)
        {
            if (!semaphore.Wait(timeout))
            {
                throw new TimeoutException("The layer is locked by another user.");
            }
            IsLockedChanged?.Invoke(this, new LockChangedEventArgs());
            return new Holder(this);
        }

        private sealed class Holder : IDisposable
        {
            private LayerLock layerLock;

            public Holder(LayerLock layerLock)
            {
                this.layerLock = layerLock;
            }

            public void Dispose()
            {
                layerLock?.semaphore.Release();
                layerLock?.IsLockedChanged?.Invoke(layerLock, new LockChangedEventArgs());
                layerLock = null;
            }
        }
    }

    public class SystemLockService : ISystemLockService
    {
        private bool isLocked;

        public bool IsLocked
        {
            get => isLocked;
            set
            {
                isLocked = value;
                IsLockedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsLockedChanged;
    }

    /// <summary>
    /// Stand-in for the licence server: it refuses every licence.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        public ILicense GetLicense(LicenseOptionName option) => new RefusedLicense();

        private class RefusedLicense : ILicense
        {
            public bool IsActivated => false;
        }
    }

    /// <summary>
    /// Keeps the layers of the open project and estimates the data size of a tile layer from its tiles.
    /// </summary>
    public class LayersManagerService : ILayersManagerService, ITileLayerManager
    {
        public List<ILayer> Layers { get; } = new List<ILayer>();

        public ILayer FindLayer(Guid guid) => Layers.FirstOrDefault(layer => layer.Guid == guid);

        public ITileLayerManager GetTileLayerManager(ITileLayer layer) => this;

        public Task<DataSizeEstimate> EstimateDataSizeAsync(ITileLayer layer, CancellationToken cancellationToken)
        {
            long tileBytes = (long)layer.TilePixelWidth * layer.TilePixelHeight * Image.GetPixelFormatSize(layer.PixelFormat) / 8;
            return Task.FromResult(new DataSizeEstimate(tileBytes * layer.CountTiles(), tileBytes * layer.CountAcquiredTiles()));
        }
    }

    /// <summary>
    /// Reads the free space of the drive that holds the data folder.
    /// </summary>
    public class ApplicationService : IApplicationService
    {
        private readonly string dataFolder;

        public ApplicationService(string dataFolder)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
        }

        public long GetAvailableDiskSpace()
        {
            return DriveInfo.GetDrives()
                .Where(drive => dataFolder.StartsWith(drive.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(drive => drive.Name.Length)
                .First()
                .AvailableFreeSpace;
        }
    }

    /// <summary>
    /// Records the grid layers that the grid detection found and applies a mask by recording it on the layer.
    /// </summary>
    public class GridDetectionService : IGridDetectionService
    {
        public List<ITileLayer> GridLayers { get; } = new List<ITileLayer>();

        public IList<ITileLayer> GetGridTileLayers() => GridLayers.ToList();

        public Task ApplyGridMaskAsync(ITileLayer layer, ITileLayer mask)
        {
            ((TileLayer)layer).GridMask = mask;
            return Task.CompletedTask;
        }
    }

    public class GridMaskParameters : IGridMaskParameters
    {
        public Guid? MaskSelected { get; set; }
    }
}
