namespace ThiepGenerator
{
    public class TextLayer
    {
        public string Text { get; set; } = "";
        public string FontName { get; set; } = "Arial";
        public float FontSize { get; set; } = 40;
        public FontStyle FontStyle { get; set; } = FontStyle.Regular;
        public Color FontColor { get; set; } = Color.Black;
        public PointF Position { get; set; } = new PointF(100, 200);

        // 0 nguyên bản, 1 viết hoa chữ cái đầu, 2 viết hoa hết, 3 viết thường hết
        public int TextCase { get; set; }

        public Font GetFont() => new Font(FontName, FontSize, FontStyle);

        public TextLayer Clone() => (TextLayer)MemberwiseClone();
    }
}
