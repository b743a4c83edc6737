/*
 * Covers two smaller behaviours. LoadingForm ignores Close until AllowClose is set. When nothing
 * listens at the API address, ApiClient's log calls complete quietly, while GetAsync throws
 * HttpRequestException.
 */
using System.Net.Http;

namespace ThiepGenerator.Tests;

[Collection("app")]
public class FormsTests(ServerFixture api)
{
    [Fact]
    public void The_waiting_box_stays_open_until_it_is_allowed_to_close()
    {
        Ui.Run(() =>
        {
            using var loading = new LoadingForm("Đang import Excel, vui lòng chờ...");
            loading.Show();
            loading.Close();
            Assert.True(loading.Visible);

            loading.AllowClose = true;
            loading.Close();
            Assert.False(loading.Visible);
        });
    }

    [Fact]
    public async Task Log_calls_never_throw_when_nothing_listens_but_server_calls_do()
    {
        // FreePort releases the port it found, so nothing answers there. The finally block points
        // the settings back at the fixture's server for the rest of the collection.
        ServerFixture.PointAt($"http://127.0.0.1:{ServerFixture.FreePort()}/");
        try
        {
            await ApiClient.LogThaoTacAsync("Chuyển qua Tab: Liên hệ");
            await ApiClient.LogActionAsync("Hết token", "Dòng 1");
            await Assert.ThrowsAsync<HttpRequestException>(() => ApiClient.GetAsync<TokenResponse>("api/thiep/getToken?idUser=1"));
        }
        finally { api.UseServer(); }
    }
}
