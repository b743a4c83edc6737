namespace ThiepGenerator
{
    // Lưu một cột chữ vào Settings (JSON); mặc định như cột mới của RebuildLayers
    public class TextLayerData
    {
        public string FontName { get; set; } = "Arial";
        public float FontSize { get; set; } = 40;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public int ColorArgb { get; set; } = Color.Black.ToArgb();
        public float PosX { get; set; } = 100;
        public float PosY { get; set; } = 200;
        public int TextCase { get; set; }
    }
}
