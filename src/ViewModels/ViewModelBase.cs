/*
 * Base view model that keeps property values in a dictionary keyed by the calling member's name,
 * raises PropertyChanged only when Set sees a different value, and runs a dispose pattern in which
 * derived classes release resources by overriding OnDispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Maps.Common.Annotations;
using Maps.Plugins.Interfaces;
using Rendario.Types;

namespace Maps.Plugins.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged, IViewModel, IDisposable
    {
        /// <summary>
        /// Backing store for Get and Set; a name stays missing until its first Set that changes the
        /// value.
        /// </summary>
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private bool disposed = false;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reads a "x;y" string as two invariant-culture floats, e.g. "1.5;2" gives (1.5, 2). Parts
        /// after the second are ignored, and fewer than two parts or an empty part gives
        /// PointD.NULL. Text that float.Parse cannot read throws.
        /// </summary>
        protected PointD ParseCommandParameter(string cmd)
        {
            PointD pos = PointD.NULL;
            string[] parameters = cmd.Split(';');
            if ((parameters.Length >= 2) && (!string.IsNullOrEmpty(parameters[0])) && (!string.IsNullOrEmpty(parameters[1])))
            {
                pos = new PointD(float.Parse(parameters[0], CultureInfo.InvariantCulture), float.Parse(parameters[1], CultureInfo.InvariantCulture));
            }
            return pos;
        }

        /// <summary>
        /// Method to get property, the default value will be returned if not set.
        /// </summary>
        protected object Get<T>([CallerMemberName] string propertyName = null)
        {
            if (properties.TryGetValue(propertyName, out object value))
                return value;

            var type = typeof(T);

            // An unset value type returns its boxed default, e.g. 0 for uint, so the cast in Set
            // does not fail on null.
            if (type.IsValueType)
                return Activator.CreateInstance(type);

            return null;
        }

        /// <summary>
        /// Method to set a property
        /// </summary>
        /// <returns>True if value is set, false if value is the same as current value.</returns>
        protected bool Set<T>(T newValue, [CallerMemberName] string propertyName = null)
        {
            // The dynamic cast turns the boxed object back into T at run time. The default
            // comparer then compares the values, so setting an equal value raises no notification.
            T current = (dynamic)Get<T>(propertyName);
            if (!EqualityComparer<T>.Default.Equals(newValue, current))
            {
                properties[propertyName] = newValue;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsDisposed => this.disposed;

        public void Dispose()
        {
            // The guard makes OnDispose(true) run at most once; once it has run, the finalizer is
            // suppressed.
            if (!this.disposed)
            {
                this.OnDispose(true);
                this.disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {

        }

        ~ViewModelBase()
        {
            // Passes false, so overrides skip their managed cleanup, such as unhooking events, on
            // this path.
            this.OnDispose(false);
        }
    }
}
