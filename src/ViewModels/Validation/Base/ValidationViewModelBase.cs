/*
 * Keeps per-property validation errors for a view model and reports them through
 * INotifyDataErrorInfo. The rule set gets Validate as its callback, so a rule added with
 * validateOnAdd is checked at once. After that, each property change asks the rules which
 * properties depend on it and checks each of them again. Validate stores the new messages and
 * raises ErrorsChanged only when they differ from the stored ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Maps.Plugins.ViewModels.Validation.Base
{
    /// <summary>
    /// View model whose properties are checked by validation rules when they change.
    /// </summary>
    public class ValidationViewModelBase : ViewModelBase, INotifyDataErrorInfo
    {
        /// <summary>
        /// Holds only properties that have at least one message, because Validate removes a key
        /// whose list becomes empty; HasErrors counts keys on that basis.
        /// </summary>
        private readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        public ValidationViewModelBase()
        {
            Rules = new ValidationRules(Validate);
        }

        protected ValidationRules Rules { get; }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool HasErrors => errors.Count > 0;

        /// <summary>
        /// Gets the error messages of a property
        /// </summary>
        public IReadOnlyList<string> GetErrors(string propertyName)
        {
            // A null name, or a property without errors, yields an empty array rather than null.
            if (propertyName != null && errors.TryGetValue(propertyName, out List<string> propertyErrors))
            {
                return propertyErrors;
            }
            return new string[0];
        }

        IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName)
        {
            return GetErrors(propertyName);
        }

        public bool HasAnyErrors(string propertyName)
        {
            return GetErrors(propertyName).Count > 0;
        }

        /// <summary>
        /// Gets the error messages of every property that has errors
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>> GetAllErrors()
        {
            // Copies each list, so the returned lists are separate from this dictionary.
            return errors.ToDictionary(e => e.Key, e => (IReadOnlyList<string>)e.Value.ToList());
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // A rule that names the changed property in dependsOn is checked here too, and each
            // property is checked once.
            foreach (string property in Rules.PropertiesToCheck(propertyName))
            {
                Validate(property);
            }
        }

        protected virtual void OnErrorsChanged([CallerMemberName] string propertyName = null)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        private void Validate(string propertyName)
        {
            List<string> newErrors = Rules.Check(propertyName);
            // SequenceEqual compares content and order, so the same messages in another order
            // still count as a change.
            if (newErrors.SequenceEqual(GetErrors(propertyName)))
            {
                return;
            }

            if (newErrors.Count == 0)
            {
                errors.Remove(propertyName);
            }
            else
            {
                errors[propertyName] = newErrors;
            }
            OnErrorsChanged(propertyName);
        }
    }
}
