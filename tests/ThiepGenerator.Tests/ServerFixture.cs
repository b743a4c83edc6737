using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using CardApi;
using ThiepGenerator.Properties;

namespace ThiepGenerator.Tests;

// The stand-in card server on a free loopback port; the program's ApiUrl setting points at it.
public sealed class ServerFixture : IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly StringWriter _console = new();
    public CardServer Server { get; }
    public string Url { get; }

    public ServerFixture()
    {
        // The program's application data (added fonts, saved settings) goes to a temporary folder, not the user's own
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Files.NewFolder());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Files.NewFolder());
        UseProgramConfig();
        // Latest and minimum are equal, so the version check stays quiet. The writer is
        // synchronized because the server writes to it while MailedCode reads it.
        Url = Start(out var server, "2.2", "2.2", TextWriter.Synchronized(_console));
        Server = server;
        UseServer();
    }

    public static string Start(out CardServer server, string latest, string minimum, TextWriter? log = null)
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        server = new CardServer(url, latest, minimum, log ?? TextWriter.Null);
        server.Start();
        return url;
    }

    public static int FreePort()
    {
        // Port 0 makes the system choose a free port. The probe is stopped again so the server can
        // bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Mono's settings provider reads the entry assembly's config, which a test process does not have:
    // point it at the program's own (ThiepGenerator.exe.config, built from src/App.config)
    private static void UseProgramConfig()
    {
        const BindingFlags inside = BindingFlags.Instance | BindingFlags.NonPublic;
        // Single throws unless the settings class has exactly one provider.
        var provider = Settings.Default.Providers.Cast<SettingsProvider>().Single();
        // These are private names inside Mono's provider. If any is absent, GetField or GetMethod
        // returns null and the next call throws NullReferenceException.
        var impl = provider.GetType().GetField("impl", inside)!.GetValue(provider);
        impl.GetType().GetMethod("CreateExeMap", inside)!.Invoke(impl, null);
        var map = (ExeConfigurationFileMap)impl.GetType().GetField("exeMapCurrent", inside)!.GetValue(impl);
        // The map is changed in place after CreateExeMap has built it, so later settings reads use
        // the program's file.
        map.ExeConfigFilename = typeof(MainForm).Assembly.Location + ".config";
    }

    public static void PointAt(string url) => Settings.Default["ApiUrl"] = url;

    public void UseServer() => PointAt(Url);

    // Last confirmation code "mailed" to this address (printed on the stand-in's console)
    public string MailedCode(string email) =>
        Regex.Matches(_console.ToString(), Regex.Escape(email) + @": mã xác nhận (\d{6})").Cast<Match>().Last().Groups[1].Value;

    public string Get(string path) => Http.GetStringAsync(Url + path).Result;

    public string Post(string path, string json) =>
        Http.PostAsync(Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;

    // A verified user with `points`, registered through the server's own calls
    public (long Id, string Email, string Password) NewUser(int points = 0)
    {
        // A fresh address on every call means MailedCode's Last match can only be this user's
        // code.
        string email = $"u{Guid.NewGuid():N}@mail.test";
        // The user id is taken from the answer text, not parsed JSON. long.Parse throws if the
        // field is absent.
        var id = long.Parse(Regex.Match(Post("api/thiep/register", $"{{\"email\":\"{email}\",\"password\":\"mk123\"}}"), @"""IdUser"":(\d+)").Groups[1].Value);
        // The code has to be printed by the register call before it can be read here.
        Post("api/thiep/verifyOtp", $"{{\"email\":\"{email}\",\"ma\":\"{MailedCode(email)}\",\"idUser\":{id}}}");
        SetPoints(id, points);
        return (id, email, "mk123");
    }

    public void SetPoints(long idUser, int points) => Post("api/test/setToken", $"{{\"idUser\":{idUser},\"token\":{points}}}");

    public void LogIn((long Id, string Email, string Password) user, int points = 0)
    {
        // This sets only the program's session. Nothing is sent to the server, and these points
        // are independent of SetPoints.
        SessionManager.IdUser = user.Id;
        SessionManager.Username = user.Email;
        SessionManager.Token = points;
    }

    public void Dispose() => Server.Stop();
}

/// <summary>
/// Test classes in the "app" collection share one ServerFixture and do not run in parallel with
/// each other.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<ServerFixture>
{
}
