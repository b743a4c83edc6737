/*
 * Turns a workbook into rows of strings, each with a fixed width of columnCount + 1.
 */
using ExcelDataReader;

namespace ThiepGenerator
{
    public static class ExcelReader
    {
        // Sheet đầu tiên, bỏ dòng tiêu đề; mỗi dòng: Mã QR + Cột 1..columnCount
        public static List<string[]> Read(string path, int columnCount)
        {
            var rows = new List<string[]>();
            // FileShare.ReadWrite lets the file open even while another program holds it open for
            // writing.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            bool header = true;
            while (reader.Read())
            {
                if (header) { header = false; continue; }
                // With columnCount 3, each row gets 4 slots. Cells past the sheet's FieldCount
                // stay empty, and any extra sheet cells are ignored.
                var row = new string[columnCount + 1];
                for (int i = 0; i < row.Length; i++)
                    row[i] = i < reader.FieldCount ? Convert.ToString(reader.GetValue(i)) ?? "" : "";
                // Rows whose every slot is blank are dropped, so empty lines in the sheet add
                // nothing.
                if (row.All(string.IsNullOrWhiteSpace)) continue;
                rows.Add(row);
            }
            return rows;
        }
    }
}
