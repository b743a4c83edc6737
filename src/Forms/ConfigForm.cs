namespace ThiepGenerator
{
    // Chưa có mẫu thiệp: OK → người gọi mở tab "Tạo thiệp"
    public class ConfigForm : NoticeForm
    {
        public ConfigForm()
            : base("Chưa có mẫu thiệp", "Vui lòng chọn hình nền và vị trí các cột ở tab \"Tạo thiệp\" trước khi xuất thiệp.", "Tạo thiệp")
        {
        }
    }
}
