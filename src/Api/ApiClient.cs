using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ThiepGenerator.Properties;

namespace ThiepGenerator
{
    // Gọi máy chủ thiệp (JSON qua HTTP); địa chỉ gốc là setting ApiUrl
    public static class ApiClient
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        private static Uri Url(string path) => new(new Uri(Settings.Default.ApiUrl), path);

        public static async Task<T?> GetAsync<T>(string path)
        {
            using var response = await Http.GetAsync(Url(path));
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions);
        }

        public static async Task<T?> PostAsync<T>(string path, object body)
        {
            using var response = await Http.PostAsJsonAsync(Url(path), body, JsonOptions);
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions);
        }

        // Ghi nhật ký thao tác: không bao giờ ném lỗi (người gọi await không bắt lỗi)
        public static async Task LogThaoTacAsync(string text)
        {
            try { await PostAsync<ApiResponse>("api/thiep/logThaoTac", new { idUser = SessionManager.IdUser, noiDung = text }); }
            catch { /* ignore */ }
        }

        public static async Task LogActionAsync(string action, string detail)
        {
            try { await PostAsync<ApiResponse>("api/thiep/logAction", new { idUser = SessionManager.IdUser, action, detail }); }
            catch { /* ignore */ }
        }
    }
}
