/*
 * Settings contract: validity and unsaved-change state, a change event, and apply, import and
 * refresh operations.
 */
namespace Maps.Plugins.ViewModels.Interfaces
{
    using System;

    using Maps.Plugins.Interfaces;

    public interface ISettings
    {
        bool IsValid { get; }

        bool IsDirty { get; }

        event EventHandler AreSettingsChanged;

        ApplySettingsResult Apply();

        void ImportSettings();

        void RefreshSettings();   
    }
}
