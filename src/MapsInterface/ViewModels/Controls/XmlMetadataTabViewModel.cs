/*
 * Tab view model that keeps a header and metadata text, both fixed at construction, and copies
 * that text to the system clipboard on request.
 */
using System.Windows;
using Maps.Plugins.Interfaces.Controls;

namespace Maps.Plugins.ViewModels.Controls
{
    public class XmlMetadataTabViewModel : IMetadataTabViewModel
    {
        public string Metadata { get; private set; }

        public XmlMetadataTabViewModel(string header, string metadata)
        {
            Metadata = metadata;
            Header = header;
        }

        public string Header { get; }

        public void CopyToClipboard()
        {
            Clipboard.SetText(Metadata);
        }
    }
}
