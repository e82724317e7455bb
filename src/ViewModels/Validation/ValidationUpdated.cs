using System;
using System.Collections.Generic;

namespace Maps.Plugins.ViewModels.Validation
{
    /// <summary>
    /// Message published when the validation errors of a layer's values changed.
    /// </summary>
    public class ValidationUpdated
    {
        public Guid LayerGuid { get; private set; }

        public IReadOnlyDictionary<string, IReadOnlyList<string>> Errors { get; private set; }

        public ValidationUpdated(Guid layerGuid, IReadOnlyDictionary<string, IReadOnlyList<string>> errors)
        {
            LayerGuid = layerGuid;
            Errors = errors;
        }
    }
}
