using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Plugins.ViewModels.Validation.Base
{
    /// <summary>
    /// The validation rules of a view model. A property may have several rules; a rule is checked again
    /// when its property or one of the properties it depends on changes.
    /// </summary>
    public class ValidationRules
    {
        private readonly List<Rule> rules = new List<Rule>();
        private readonly Action<string> validate;

        public ValidationRules(Action<string> validate)
        {
            this.validate = validate;
        }

        public void Add(string property, Func<string> error, Func<bool> isValid)
        {
            Add(property, new string[0], error, isValid, true);
        }

        public void Add(string property, Func<string> error, Func<bool> isValid, bool validateOnAdd)
        {
            Add(property, new string[0], error, isValid, validateOnAdd);
        }

        public void Add(string property, string[] dependsOn, Func<string> error, Func<bool> isValid)
        {
            Add(property, dependsOn, error, isValid, true);
        }

        /// <summary>
        /// Adds a rule for a property.
        /// </summary>
        /// <param name="property">The property that the rule checks</param>
        /// <param name="dependsOn">The properties whose change checks the rule again</param>
        /// <param name="error">The error message when the rule fails</param>
        /// <param name="isValid">The check</param>
        /// <param name="validateOnAdd">Whether the property is checked at once</param>
        public void Add(string property, string[] dependsOn, Func<string> error, Func<bool> isValid, bool validateOnAdd)
        {
            rules.Add(new Rule(property, dependsOn, error, isValid));
            if (validateOnAdd)
            {
                validate(property);
            }
        }

        /// <summary>
        /// Gets the properties whose rules are checked again when the given property changed.
        /// </summary>
        internal List<string> PropertiesToCheck(string changedProperty)
        {
            return rules.Where(r => r.Property == changedProperty || r.DependsOn.Contains(changedProperty))
                .Select(r => r.Property)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Gets the error messages of the property's failing rules.
        /// </summary>
        internal List<string> Check(string property)
        {
            return rules.Where(r => r.Property == property && !r.IsValid())
                .Select(r => r.Error())
                .ToList();
        }

        private class Rule
        {
            public Rule(string property, string[] dependsOn, Func<string> error, Func<bool> isValid)
            {
                Property = property;
                DependsOn = dependsOn;
                Error = error;
                IsValid = isValid;
            }

            public string Property { get; }

            public string[] DependsOn { get; }

            public Func<string> Error { get; }

            public Func<bool> IsValid { get; }
        }
    }
}
