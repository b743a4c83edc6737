namespace ThiepGenerator
{
    // Thông báo hết điểm: OK → sang tab "Liên hệ" để mua thêm, Cancel → đóng
    public class HetTokenForm : NoticeForm
    {
        public HetTokenForm(string message)
            : base("Hết điểm", message + "\nVui lòng liên hệ để mua thêm điểm.", "Liên hệ")
        {
        }
    }
}
