/*
 * A user control with a button bar on top and a read-only grid below it. Choosing a file only
 * records its path and raises ExcelChanged. Reading the workbook and passing the rows to LoadData
 * is up to the event's handlers. LoadFromDb fills the same grid from the server through LoadData.
 */
namespace ThiepGenerator
{
    // Bảng dữ liệu đã nhập: Mã + Cột 1..N, từ file Excel hoặc từ máy chủ
    public class DataPanel : UserControl
    {
        private readonly DataGridView _grid;

        public event EventHandler? ExcelChanged;
        public string ExcelFilePath { get; private set; } = "";

        public DataPanel()
        {
            float scale;
            // Fonts are divided by DPI/120. At 96 DPI the scale is 0.8, so a 10 pt size becomes
            // 12.5 pt.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            var bar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.WhiteSmoke };
            var btnExcel = new Button
            {
                Text = "Chọn Excel...",
                Left = 6,
                Top = 6,
                Width = 150,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnExcel.Click += (s, e) =>
            {
                using var dlg = new OpenFileDialog { Filter = "Excel|*.xls;*.xlsx" };
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // The path is stored before the event fires, so handlers can already read
                // ExcelFilePath.
                SetExcelFilePath(dlg.FileName);
                ExcelChanged?.Invoke(this, EventArgs.Empty);
            };
            bar.Controls.Add(btnExcel);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9f / scale),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            // The Fill grid is added before the Top bar. Docking then places the bar first and the
            // grid takes the space that is left.
            Controls.Add(_grid);
            Controls.Add(bar);
        }

        public void SetExcelFilePath(string path) => ExcelFilePath = path;

        public void LoadData(List<string[]> rows, int columnCount)
        {
            // Columns are rebuilt on every load, so a new columnCount replaces the old layout.
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            _grid.Columns.Add("Ma", "Mã");
            for (int i = 1; i <= columnCount; i++)
                _grid.Columns.Add($"Col{i}", $"Cột {i}");
            foreach (var row in rows)
                _grid.Rows.Add(Enumerable.Range(0, columnCount + 1).Select(i => (object)(i < row.Length ? row[i] : "")).ToArray());
        }

        public async void LoadFromDb(int columnCount)
        {
            try
            {
                var resp = await ApiClient.GetAsync<ThiepListResponse>($"api/thiep/getThiep?idUser={SessionManager.IdUser}");
                // A failed reply or a null Data leaves the grid unchanged. Each record gives six
                // values, so any columns past Cot5 show empty.
                if (resp?.Success == true && resp.Data != null)
                    LoadData(resp.Data.Select(t => new[] { t.MaQR, t.Cot1, t.Cot2, t.Cot3, t.Cot4, t.Cot5 }).ToList(), columnCount);
            }
            catch { /* không có mạng: giữ bảng cũ */ }
        }
    }
}
