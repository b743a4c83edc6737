/*
 * Shows a background image scaled to fit the control, draws a QR code and text layers over it, and
 * lets the user move them. Positions are stored in background-image pixels; CalcDest combines a
 * fit-to-window scale with _zoom and _panOffset, and ToPanel maps image points to panel points for
 * painting and hit-testing alike. Mouse down picks the QR (index 99) or a layer by measuring its
 * rendered text box, mouse move drags it, arrow keys nudge the selection, and each move raises
 * LayerMoved. The wheel zooms around the cursor, while a middle drag, or a drag on empty space
 * when zoomed in, pans.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using static System.Math;

namespace ThiepGenerator;

public class PreviewPanel : UserControl
{

    /// <summary>
    /// Maps a layer's FontName to a font file path; when it is null or lacks the name, the layer's
    /// own GetFont is used instead.
    /// </summary>
    Dictionary<string, string>? _fontPaths;
    public void SetFontResources(Dictionary<string, string> fontPaths) => _fontPaths = fontPaths;

    private Font ResolveLayerFont(TextLayer layer, float scale) => ResolveLayerFont(layer, scale, _fontPaths);

    /// <summary>
    /// Static so callers without a panel can share the same lookup. Returns a new Font the caller
    /// must dispose; the unscaled intermediate font is disposed here because ScaleFont builds a
    /// separate one.
    /// </summary>
    internal static Font ResolveLayerFont(TextLayer layer, float scale, Dictionary<string, string>? fontPaths)
    {
        if (fontPaths != null && fontPaths.TryGetValue(layer.FontName, out var path))
        {
            // Một bộ font cho mỗi file, giữ suốt chương trình và dùng lại ở mọi lần vẽ
            PrivateFontCollection? pfc;
            // The cache is static and shared by every caller, so the lookup and the insert happen
            // under one lock, and two threads cannot load the same file twice.
            lock (FontFiles)
                if (!FontFiles.TryGetValue(path, out pfc))
                {
                    pfc = new PrivateFontCollection();
                    pfc.AddFontFile(path);
                    FontFiles[path] = pfc;
                }
            // Only the first family in the font file is used.
            using var font = new Font(pfc.Families[0], layer.FontSize, layer.FontStyle);
            return ScaleFont(font, scale);
        }
        using var layerFont = layer.GetFont();
        return ScaleFont(layerFont, scale);
    }

    /// <summary>
    /// Keyed by file path; nothing in this class removes entries, so each file is loaded once per
    /// process.
    /// </summary>
    static readonly Dictionary<string, PrivateFontCollection> FontFiles = new();

    public bool ShowQrText { get; set; }
    // ===== DATA =====
    private Image? _background;
    private readonly List<TextLayer> _layers = new();

    private string _qrLabel = "";
    private Bitmap? _qrBitmap;
    /// <summary>
    /// Top-left corner of the QR in background-image pixels, not panel pixels.
    /// </summary>
    public PointF QrPosition { get; set; } = new(50, 50);
    /// <summary>
    /// Side length in image pixels; it also sets the generated bitmap size in SetQrText, so a later
    /// change alters the drawn size but not the bitmap.
    /// </summary>
    public int QrSize { get; set; } = 260;
    /// <summary>
    /// Makes the default QR placement in SetBackground happen only for the first background.
    /// </summary>
    private bool _qrPositionInitialized = false;

    /// <summary>
    /// -1 means nothing is being dragged, 0..n-1 a text layer, 99 the QR.
    /// </summary>
    private int _dragIndex = -1;
    private PointF _dragOffset;

    public event EventHandler? LayerMoved;
    public event EventHandler<int>? DragIndexChanged;
    public event EventHandler<int>? LayerDoubleClicked;

    /// <summary>
    /// Same encoding as _dragIndex, but it survives mouse up so arrow keys can keep nudging the
    /// item.
    /// </summary>
    int _selectedIndex = -1;
    const int HANDLE_R = 12;
    /// <summary>
    /// Border colour by layer index; layers past the fifth get yellow.
    /// </summary>
    static readonly Color[] HANDLE_COLORS = {
                                                Color.FromArgb(214,22,43),
                                                Color.FromArgb(59,110,231),
                                                Color.FromArgb(128,0,128),
                                                Color.FromArgb(14,157,48),
                                                Color.FromArgb(240,183,40)
                                            };

    float _zoom = 1f;
    const float ZOOM_MIN = 0.5f;
    const float ZOOM_MAX = 5f;
    /// <summary>
    /// Panel-pixel shift added to the centred image position.
    /// </summary>
    PointF _panOffset = PointF.Empty;

    public PreviewPanel()
    {
        InitializeComponent();
        DoubleBuffered = true;
        BackColor = Color.WhiteSmoke;
        TabStop = true;
    }

    public void SetBackground(Image img)
    {
        _background = img;

        // Places the QR 20 px in from the top-right corner; for a 1000 px wide image and QrSize
        // 260 it lands at (720, 20).
        if (!_qrPositionInitialized)
            {
                QrPosition = new PointF(
                    img.Width - QrSize - 20,
                    20f);
                _qrPositionInitialized = true;
            }
        Invalidate();
    }
    // ===== API =====
    public void SetLayers(IEnumerable<TextLayer> layers)
    {
        _layers.Clear();
        _layers.AddRange(layers);
        // The QR selection (99) does not depend on the layer count, so it is kept; a layer index
        // past the new list is cleared, e.g. selected 4 with 3 new layers becomes -1.
        if (_selectedIndex != 99 && _selectedIndex >= _layers.Count)
            _selectedIndex = -1;
        Invalidate();
    }

    public void SetQrText(string text)
    {
        _qrLabel = text;
        // The old bitmap is disposed before replacement; blank text leaves no bitmap, so the QR is
        // neither painted nor hit-tested.
        _qrBitmap?.Dispose();

        _qrBitmap = string.IsNullOrWhiteSpace(text)
            ? null
            : QrHelper.GenerateQR(text, QrSize, 1);

        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);

        float oldZoom = _zoom;
        // Each notch multiplies or divides the zoom by 1.15, clamped to 0.5..5.
        float factor = e.Delta > 0 ? 1.15f : 1f / 1.15f;
        _zoom = Math.Clamp(_zoom * factor, ZOOM_MIN, ZOOM_MAX);

        // Zooming out to 1.05 or less snaps back to the fitted, centred view, so the wheel never
        // takes the zoom below 1.
        if (e.Delta < 0 && _zoom <= 1.05f)
        {
            _zoom = 1f;
            _panOffset = PointF.Empty;
            Invalidate();
            return;
        }

        // Keeps the image point under the cursor fixed: dx, dy is the cursor's distance from the
        // zoomed image centre, and the pan moves by that distance times the relative zoom change.
        // Going from zoom 1 to 1.15 with the cursor 100 px right of centre shifts the pan by -15
        // px.
        var baseDest = CalcDestBase().dest;
        float cx = baseDest.X + baseDest.Width / 2f;
        float cy = baseDest.Y + baseDest.Height / 2f;
        float dx = e.X - cx - _panOffset.X;
        float dy = e.Y - cy - _panOffset.Y;
        _panOffset.X -= dx * (_zoom - oldZoom) / oldZoom;
        _panOffset.Y -= dy * (_zoom - oldZoom) / oldZoom;
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // A right double click resets zoom and pan with no hit test.
        if (e.Button == MouseButtons.Right)
        {
            _zoom = 1f;
            _panOffset = PointF.Empty;
            Invalidate();
            return;
        }

        base.OnMouseDoubleClick(e);

        if (_background == null)
            return;

        // Uses the same measured box as OnPaint, the text or its placeholder centred on the layer
        // position; the loop stops at the first match, so on overlap the lower index wins.
        var (dest, scale) = CalcDest();
        using var g = CreateGraphics();
        for (int i = 0; i < _layers.Count; i++)
        {
            var lp = ToPanel(_layers[i].Position, scale, dest);
            using var f = ResolveLayerFont(_layers[i], scale);
            string txt = string.IsNullOrEmpty(_layers[i].Text) ? $"[ Text {i + 1} ]" : ApplyTextCase(_layers[i].Text, _layers[i].TextCase);
            var sz = g.MeasureString(txt, f);
            var r = new RectangleF(lp.X - sz.Width / 2, lp.Y - sz.Height / 2,
                                   sz.Width, sz.Height);

            if (r.Contains(e.Location))
            {
                LayerDoubleClicked?.Invoke(this, i);
                break;
            }
        }
    }

    /// <summary>
    /// Returns the first layer whose measured text box contains the point, or -1; the QR is not
    /// tested here.
    /// </summary>
    private int HitTestLayer(Point location)
    {
        if (_background == null) return -1;

        var (dest, scale) = CalcDest();
        using var g = CreateGraphics();
        for (int i = 0; i < _layers.Count; i++)
        {
            var lp = ToPanel(_layers[i].Position, scale, dest);
            using var f = ResolveLayerFont(_layers[i], scale);
            string txt = string.IsNullOrEmpty(_layers[i].Text) ? $"[ Text {i + 1} ]" : ApplyTextCase(_layers[i].Text, _layers[i].TextCase);
            var sz = g.MeasureString(txt, f);
            var r = new RectangleF(lp.X - sz.Width / 2, lp.Y - sz.Height / 2, sz.Width, sz.Height);
            if (r.Contains(location))
                return i;
        }
        return -1;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // chỉ chịu chuột phải
        if (e.Button != MouseButtons.Right)
            return;

        // A right click on a layer raises the same event as a double click on it.
        int idx = HitTestLayer(e.Location);
        if (idx >= 0)
            LayerDoubleClicked?.Invoke(this, idx);
    }

    /// <summary>
    /// Layers are replaced before the QR is rebuilt; each step invalidates the control.
    /// </summary>
    public void Refresh(string qrText,
                    IEnumerable<TextLayer> layers)
    {
        SetLayers(layers);
        SetQrText(qrText);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;

        g.Clear(Color.WhiteSmoke);
        if (_background == null)
            return;

        // Painting order is background, then QR, then layers, so text overlays the QR.
        var (dest, scale) = CalcDest();
        g.DrawImage(_background, dest);

        // ===== QR + LABEL =====
        if (_qrBitmap != null)
            DrawQr(g, _qrBitmap, _qrLabel, ToPanel(QrPosition, scale, dest), QrSize, scale, ShowQrText);

        // ===== LAYERS =====
        using var sf = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        for (int i = 0; i < _layers.Count; i++)
        {
            var l = _layers[i];
            var lp = ToPanel(l.Position, scale, dest);
            using var pf = ResolveLayerFont(l, scale);

            bool isEmpty = string.IsNullOrEmpty(l.Text);
            string displayText = isEmpty
                        ? $"[ Text {i + 1} ]"
                        : ApplyTextCase(l.Text, l.TextCase);
            // Empty layers are drawn as a placeholder in their border colour at alpha 160 rather
            // than in the layer's font colour.
            var borderCol = i < HANDLE_COLORS.Length
                        ? HANDLE_COLORS[i]
                        : Color.Yellow;
            using var brush = isEmpty
                        ? new SolidBrush(Color.FromArgb(160, borderCol))
                        : new SolidBrush(l.FontColor);

            var textSize = g.MeasureString(displayText, pf);
            var rect = new RectangleF(
                lp.X - textSize.Width / 2,
                lp.Y - textSize.Height / 2,
                textSize.Width,
                textSize.Height);

            // The border is drawn around the measured text, the same rectangle the hit tests use.
            using var borderPen = new Pen(borderCol, 2f);
            g.DrawRectangle(borderPen, rect.X, rect.Y, rect.Width, rect.Height);

            // Centre alignment on both axes makes lp the centre of the text, matching the
            // rectangle above.
            g.DrawString(displayText, pf, brush, lp, sf);

        }
    }

    // QR (và tên mã bên dưới khi showQrText) tại pos, dùng chung cho xem trước và ImageGenerator
    internal static void DrawQr(Graphics g, Bitmap qrBitmap, string qrLabel, PointF pos, int qrSize, float scale, bool showQrText)
    {
        // With the label, the QR shrinks to 82% and sits in a white square big enough for QR and
        // text. For qrSize 260 at scale 1: qrW 213, font 19.17, margin 10, contentW 233, contentH
        // 233 plus the gap; the square takes the larger side and the QR is centred horizontally.
        if (showQrText)
        {
            int qrW = (int)(qrSize * scale * 0.82f);
            float fontSize = Math.Max(1, qrW * 0.09f);
            using var f = new Font("Arial", fontSize, FontStyle.Bold);
            var textSize = g.MeasureString(qrLabel, f);
            int margin = (int)(qrW * 0.05f);
            int gap = (int)(textSize.Height + margin);

            int contentW = qrW + margin * 2;
            int contentH = qrW + margin * 2 + gap;
            int whiteSize = Math.Max(contentW, contentH);

            // The white square starts one margin above and left of pos, so the QR's top edge stays
            // at pos.Y.
            float whiteX = pos.X - margin;
            float whiteY = pos.Y - margin;
            g.FillRectangle(Brushes.White, whiteX, whiteY, whiteSize, whiteSize);

            float qrX = whiteX + (whiteSize - qrW) / 2f;
            g.DrawImage(qrBitmap, new RectangleF(qrX, pos.Y, qrW, qrW));

            using var br = new SolidBrush(Color.Black);
            float textX = whiteX + (whiteSize - textSize.Width) / 2f;
            float textY = pos.Y + qrW + margin;
            g.DrawString(qrLabel, f, br, textX, textY);
        }
        else
        {
            // Without the label the QR fills its full scaled size, with the position truncated to
            // whole pixels.
            int size = (int)(qrSize * scale);
            g.DrawImage(qrBitmap, new Rectangle((int)pos.X, (int)pos.Y, size, size));
        }
    }

    /// <summary>
    /// 1 is title case, 2 upper, 3 lower, anything else unchanged; the text is lowered first
    /// because ToTitleCase leaves all-uppercase words as they are.
    /// </summary>
    internal static string ApplyTextCase(string text, int textCase)
    {
        return textCase switch
        {
            1 => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLower()),
            2 => text.ToUpper(),
            3 => text.ToLower(),
            _ => text //normal
        };
    }

    static void DrawHandle(Graphics g, PointF c, Color col)
    {
        using var borderPen = new Pen(col, 2f);
        var r = new RectangleF(c.X - HANDLE_R, c.Y - HANDLE_R, HANDLE_R * 3, HANDLE_R);
        g.DrawRectangle(borderPen, r.X, r.Y, r.Width, r.Height);
    }

    // ===== DRAG =====
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // A middle press always starts panning, even at zoom 1, before focus or hit testing.
        if (e.Button == MouseButtons.Middle)
        {
            _isPanning = true;
            _panStart = e.Location;
            Cursor = Cursors.SizeAll;
            return;
        }

        // Taking focus lets the arrow keys reach OnKeyDown.
        Focus();
        base.OnMouseDown(e);

        if (_background == null)
            return;

        var (dest, scale) = CalcDest();

        using var g = CreateGraphics();

        // The QR is tested before the layers so it wins where they overlap; its box uses the full
        // scaled size.
        if (_qrBitmap != null)
        {
            var qrPos = ToPanel(QrPosition, scale, dest);
            int qrSize = (int)(QrSize * scale);
            var qrRect = new RectangleF(qrPos.X, qrPos.Y, qrSize, qrSize);
            if (qrRect.Contains(e.Location))
            {
                _dragIndex = 99;
                _selectedIndex = 99;
                // The grab offset keeps the item from jumping to the cursor: for the QR it is
                // measured from the top-left corner, for layers from the text centre.
                _dragOffset = new PointF(e.X - qrPos.X, e.Y - qrPos.Y);
                return;
            }
        }

        // B. Hit-test các layer text
        for (int i = 0; i < _layers.Count; i++)
        {
            var lp = ToPanel(_layers[i].Position, scale, dest);
            using var f = ResolveLayerFont(_layers[i], scale);
            string txt = string.IsNullOrEmpty(_layers[i].Text) ? $"[ Text {i + 1} ]" : ApplyTextCase(_layers[i].Text, _layers[i].TextCase);
            var sz = g.MeasureString(txt, f);
            var textRect = new RectangleF(lp.X - sz.Width / 2f,
                                           lp.Y - sz.Height / 2f,
                                           sz.Width, sz.Height);
            if (textRect.Contains(e.Location))
            {
                _dragIndex = i;
                _selectedIndex = i;
                _dragOffset = new PointF(e.X - lp.X, e.Y - lp.Y);
                // Only a layer pick raises DragIndexChanged here; picking the QR does not.
                DragIndexChanged?.Invoke(this, _dragIndex);
                return;
            }
        }

        // When zoomed in, a press on empty space pans instead of clearing the selection; at zoom 1
        // it clears it and reports -1.
        if (_zoom > 1f)
        {
            _isPanning = true;
            _panStart = e.Location;
            Cursor = Cursors.SizeAll;
            return;
        }

        _dragIndex = -1;
        _selectedIndex = -1;
        DragIndexChanged?.Invoke(this, _dragIndex);
    }

    /// <summary>
    /// Arrow keys normally move focus between controls; claiming them as input keys sends them to
    /// OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Left:
            case Keys.Right:
            case Keys.Up:
            case Keys.Down:
            case Keys.Shift | Keys.Left:
            case Keys.Shift | Keys.Right:
            case Keys.Shift | Keys.Up:
            case Keys.Shift | Keys.Down:
                return true; // tự xử lý
        }
        return base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_selectedIndex == -1)
            return;

        // Shift moves 10 image pixels instead of 1; since positions are in image pixels, a nudge
        // moves the same amount at any zoom.
        float step = e.Shift ? 10f : 1f;
        float dx = 0, dy = 0;

        switch (e.KeyCode)
        {
            case Keys.Left:
                dx = -step; break;
            case Keys.Right:
                dx = +step; break;
            case Keys.Up:
                dy = -step; break;
            case Keys.Down:
                dy = +step; break;
            default:
                return;
        }

        if (_selectedIndex == 99)
        {
            QrPosition = new PointF(
                Math.Clamp(QrPosition.X + dx, 0, _background!.Width),
                Math.Clamp(QrPosition.Y + dy, 0, _background!.Height));
        }
        else
        {
            var p = _layers[_selectedIndex].Position;
            _layers[_selectedIndex].Position = new PointF(
                Math.Clamp(p.X + dx, 0, _background!.Width),
                Math.Clamp(p.Y + dy, 0, _background!.Height));
        }

        e.Handled = true;
        Invalidate();
        LayerMoved?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The delta is measured from the previous move event, so _panStart is advanced each time.
        if (_isPanning)
        {
            _panOffset.X += e.X - _panStart.X;
            _panOffset.Y += e.Y - _panStart.Y;
            _panStart = e.Location;
            Invalidate();
            return;
        }

        base.OnMouseMove(e);
        if (_dragIndex == -1 || _background == null)
            return;

        var (dest, scale) = CalcDest();
        // Inverts ToPanel: subtract the grab offset and the image origin, divide by the scale,
        // then clamp to the image. At scale 0.5, dest.X 50, cursor X 250 and offset 0, x is 400.
        float x = Math.Clamp((e.X - _dragOffset.X - dest.X) / scale,
                              0, _background.Width);
        float y = Math.Clamp((e.Y - _dragOffset.Y - dest.Y) / scale,
                              0, _background.Height);

        if (_dragIndex == 99)
            QrPosition = new PointF(x, y);
        else if (_dragIndex >= 0 && _dragIndex < _layers.Count)
            _layers[_dragIndex].Position = new PointF(x, y);

        Invalidate();
        LayerMoved?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_isPanning)
        {
            _isPanning = false;
            Cursor = Cursors.Default;
        }

        base.OnMouseUp(e);
        // A release of any button ends the drag and reports -1, but the selection stays for the
        // arrow keys.
        _dragIndex = -1;
        DragIndexChanged?.Invoke(this, -1);
    }

    // ===== Helpers =====

    private (Rectangle dest, float scale) CalcDestBase()
    {
        // Fit-to-window layout without zoom or pan; the wheel handler uses its centre as the zoom
        // anchor.
        if (_background == null) return (ClientRectangle, 1f);
        // For a 600x500 client and a 1200x800 image, s is min(0.5, 0.625) = 0.5, giving a 600x400
        // rectangle at (0, 50).
        float s = Math.Min((float)ClientSize.Width / _background.Width,
                       (float)ClientSize.Height / _background.Height);
        int w = (int)(_background.Width * s);
        int h = (int)(_background.Height * s);
        int dx = (ClientSize.Width - w) / 2;
        int dy = (ClientSize.Height - h) / 2;
        return (new Rectangle(dx, dy, w, h), s);
    }

    private (Rectangle dest, float scale) CalcDest()
    {
        if (_background == null) return (ClientRectangle, 1f);

        float s = Math.Min((float)ClientSize.Width / _background.Width,
                           (float)ClientSize.Height / _background.Height);
        // Zoom scales the fitted size, so the rectangle can exceed the client area and its origin
        // can go negative once the pan is added.
        s *= _zoom;

        int w = (int)(_background.Width * s);
        int h = (int)(_background.Height * s);

        int dx = (int)((ClientSize.Width - w) / 2f + _panOffset.X);
        int dy = (int)((ClientSize.Height - h) / 2f + _panOffset.Y);

        return (new Rectangle(dx, dy, w, h), s);
    }
    private static PointF ToPanel(PointF p, float s, Rectangle d)
                => new(d.X + p.X * s, d.Y + p.Y * s);

    private static float Dist(Point a, PointF b)
                => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) +
                              (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Always builds a new font in points with a size of at least 1, whatever unit the source font
    /// uses.
    /// </summary>
    private static Font ScaleFont(Font f, float s)
        => new(f.FontFamily,
               Math.Max(1, f.Size * s),
               f.Style,
               GraphicsUnit.Point);

    /// <summary>
    /// Last mouse position seen while panning.
    /// </summary>
    private System.Drawing.Point _panStart;
    private bool _isPanning;

    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The constructor sets the same background colour again after this runs.
    /// </summary>
    private void InitializeComponent()
    {
        this.SuspendLayout();
        // 
        // PreviewPanel
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.WhiteSmoke;
        this.Name = "PreviewPanel";
        this.Size = new System.Drawing.Size(600, 500);
        this.ResumeLayout(false);

    }
}
