/*
 * One record returned by the server: its IdThiep, the MaQR code, five text columns Cot1 to Cot5
 * and a TrangThai number. DataPanel shows MaQR first and then the columns.
 */
namespace ThiepGenerator
{
    public class ThiepItem
    {
        public long IdThiep { get; set; }
        public string MaQR { get; set; } = "";
        public string Cot1 { get; set; } = "";
        public string Cot2 { get; set; } = "";
        public string Cot3 { get; set; } = "";
        public string Cot4 { get; set; } = "";
        public string Cot5 { get; set; } = "";
        public int TrangThai { get; set; }
    }
}
