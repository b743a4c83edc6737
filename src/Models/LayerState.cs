/*
 * The saved column count together with the list of text layer settings.
 */
namespace ThiepGenerator
{
    public class LayerState
    {
        public int ColumnCount { get; set; }
        public List<TextLayerData> Layers { get; set; } = new();
    }
}
