/*
 * Immutable pairing of a header string with an image string, both set once at construction.
 */
namespace Maps.Plugins.ViewModels
{
    public class AdjustableSingleImage
    {
        public string Header { get; }
        public string Image { get; }

        public AdjustableSingleImage(string header, string image)
        {
            Header = header;
            Image = image;
        }
    }
}
