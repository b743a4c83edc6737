// Stand-in for the vendor's card server (api/thiep/...), which can't be had here: a small HttpListener
// server that keeps users, cards, points and logs in memory. The e-mailed confirmation code is printed
// on its console. Points are bought from the vendor: every user has 0, and only a test's own call to
// POST api/test/setToken {idUser, token} sets them (the program never calls it).
// Start: mono CardApi.exe http://127.0.0.1:PORT/ [latestVersion] [minimumVersion]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace CardApi
{
    public class CardServer
    {
        private class User { public long Id; public string Email = "", Password = "", Code = ""; public bool Verified; public int Token; }
        private class Card { public long IdThiep, IdUser; public string MaQR = ""; public string[] Cot = new string[5]; public int TrangThai; }

        private readonly HttpListener _listener = new();
        private readonly string _latest, _minimum;
        private readonly TextWriter _log;
        private readonly List<User> _users = new();
        private readonly List<Card> _cards = new();
        private readonly Random _random = new();
        private long _nextId = 1;

        // Read by the tests while requests come in
        public ConcurrentQueue<string> Logs { get; } = new();
        public ConcurrentQueue<string> Requests { get; } = new();

        public CardServer(string prefix, string latestVersion = "2.2", string minimumVersion = "2.2", TextWriter? log = null)
        {
            _listener.Prefixes.Add(prefix);
            _latest = latestVersion;
            _minimum = minimumVersion;
            _log = log ?? Console.Out;
        }

        public static void Main(string[] args)
        {
            var server = new CardServer(args[0], args.Length > 1 ? args[1] : "2.2", args.Length > 2 ? args[2] : "2.2");
            server.Start();
            Console.WriteLine("Máy chủ thiệp (stand-in) đang chạy tại " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try { Handle(_listener.GetContext()); }
                    catch (Exception) when (!_listener.IsListening) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Handle(HttpListenerContext ctx)
        {
            object reply;
            try
            {
                string path = ctx.Request.Url!.AbsolutePath.Trim('/');
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                lock (_users)
                {
                    Requests.Enqueue(path);
                    reply = Answer(path, ctx.Request.QueryString, doc.RootElement);
                }
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                reply = new { Success = false, Message = ex.Message };
            }
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reply, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private object Answer(string path, System.Collections.Specialized.NameValueCollection query, JsonElement body)
        {
            string Str(string name) => Prop(body, name) is { } e ? (e.ValueKind == JsonValueKind.String ? e.GetString()! : e.ToString()) : "";
            long Id(string name) => long.TryParse(Str(name), out var v) ? v : 0;
            User? UserById(long id) => _users.FirstOrDefault(u => u.Id == id);
            object Fail(string message, string code = "") => new { Success = false, Message = message, Code = code };
            object Ok = new { Success = true, Message = "" };

            switch (path)
            {
                case "api/thiep/ping":
                    return Ok;
                case "api/thiep/checkVersion":
                    var version = new Version(query["version"] ?? "0.0");
                    return new
                    {
                        Success = true,
                        NeedUpdate = version < new Version(_minimum),
                        HasNewVersion = version < new Version(_latest),
                        LatestVersion = _latest,
                        LinkUpdate = "https://vendor.example/download.aspx"
                    };
                case "api/thiep/register":
                {
                    string email = Str("email");
                    var old = _users.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                    if (old is { Verified: true }) return Fail("Email đã được đăng ký!");
                    if (old != null) _users.Remove(old);
                    var user = new User { Id = _nextId++, Email = email, Password = Str("password") };
                    _users.Add(user);
                    Mail(user);
                    return new { Success = true, IdUser = user.Id, Username = user.Email };
                }
                case "api/thiep/sendOtp":
                {
                    var user = _users.FirstOrDefault(u => u.Email.Equals(Str("email"), StringComparison.OrdinalIgnoreCase) && !u.Verified);
                    if (user == null) return Fail("Email chưa đăng ký!");
                    Mail(user);
                    return Ok;
                }
                case "api/thiep/verifyOtp":
                {
                    var user = UserById(Id("idUser"));
                    if (user == null || !user.Email.Equals(Str("email"), StringComparison.OrdinalIgnoreCase) || user.Code != Str("ma"))
                        return Fail("Mã xác nhận không đúng!");
                    user.Verified = true;
                    return new { Success = true, IdUser = user.Id, user.Token, Username = user.Email };
                }
                case "api/thiep/deleteUser":
                    _users.RemoveAll(u => u.Id == Id("idUser") && !u.Verified);
                    return Ok;
                case "api/thiep/login":
                {
                    var user = _users.FirstOrDefault(u => u.Verified && u.Email.Equals(Str("email"), StringComparison.OrdinalIgnoreCase) && u.Password == Str("password"));
                    if (user == null) return Fail("Email hoặc mật khẩu không đúng!");
                    return new { Success = true, IdUser = user.Id, user.Token, Username = user.Email };
                }
                case "api/thiep/getToken":
                {
                    var user = UserById(long.TryParse(query["idUser"], out var id) ? id : 0);
                    return user == null ? Fail("Không tìm thấy người dùng!") : new { Success = true, user.Token };
                }
                case "api/thiep/insertThiepBatch":
                {
                    long idUser = Id("idUser") != 0 ? Id("idUser") : Id("IdNguoiDung");
                    var user = UserById(idUser);
                    if (user == null) return Fail("Vui lòng đăng nhập!");
                    var rows = (Prop(body, "rows") ?? Prop(body, "Items"))?.EnumerateArray().ToList() ?? new List<JsonElement>();
                    if (rows.Count > user.Token)
                        return Fail($"Bạn cần {rows.Count} điểm để nhập {rows.Count} thiệp, hiện có {user.Token} điểm.", "OVER_LIMIT");
                    foreach (var row in rows)
                    {
                        var card = new Card { IdThiep = _nextId++, IdUser = idUser, MaQR = Prop(row, "MaQR")?.GetString() ?? "" };
                        for (int i = 0; i < 5; i++)
                            card.Cot[i] = (Prop(row, "Cot" + (i + 1)) ?? Prop(row, "GiaTri" + (i + 1)))?.GetString() ?? "";
                        _cards.Add(card);
                    }
                    return Ok;
                }
                case "api/thiep/getThiep":
                {
                    long idUser = long.TryParse(query["idUser"], out var id) ? id : 0;
                    var data = _cards.Where(c => c.IdUser == idUser).Select(c => new
                    {
                        c.IdThiep, c.MaQR, Cot1 = c.Cot[0], Cot2 = c.Cot[1], Cot3 = c.Cot[2], Cot4 = c.Cot[3], Cot5 = c.Cot[4], c.TrangThai
                    }).ToList();
                    return new { Success = true, Data = data };
                }
                case "api/thiep/updateTrangThai":
                {
                    var card = _cards.FirstOrDefault(c => c.IdThiep == Id("idThiep"));
                    if (card == null) return Fail("Không tìm thấy thiệp!");
                    card.TrangThai = (int)Id("trangThai");
                    return Ok;
                }
                case "api/thiep/insertDonLe":
                {
                    var user = UserById(Id("idUser"));
                    if (user == null || !_cards.Any(c => c.IdThiep == Id("idThiep") && c.IdUser == user.Id)) return Fail("Không tìm thấy thiệp!");
                    if (user.Token <= 0) return Fail("Bạn đã hết điểm!", "OVER_LIMIT");
                    user.Token--;
                    return Ok;
                }
                case "api/thiep/deleteThiep":
                    return _cards.RemoveAll(c => c.IdThiep == Id("idThiep") && c.IdUser == Id("idUser")) > 0 ? Ok : Fail("Không tìm thấy thiệp!");
                case "api/thiep/deleteAllThiep":
                    _cards.RemoveAll(c => c.IdUser == Id("idUser"));
                    return Ok;
                case "api/thiep/logTaoThiepThuCong":
                case "api/thiep/logThaoTac":
                case "api/thiep/logAction":
                    string line = path + " " + string.Join(", ", body.EnumerateObject().Select(p => p.Name + "=" + p.Value));
                    Logs.Enqueue(line);
                    _log.WriteLine("[log] " + line);
                    return Ok;
                case "api/test/setToken":
                {
                    var user = UserById(Id("idUser"));
                    if (user == null) return Fail("Không tìm thấy người dùng!");
                    user.Token = (int)Id("token");
                    return Ok;
                }
                default:
                    return Fail("Không có đường dẫn " + path);
            }
        }

        // "Gửi" mã xác nhận 6 số: in ra console cùng email
        private void Mail(User user)
        {
            user.Code = _random.Next(0, 1000000).ToString("D6");
            _log.WriteLine($"[mail] {user.Email}: mã xác nhận {user.Code} (idUser {user.Id})");
        }

        private static JsonElement? Prop(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object) return null;
            foreach (var p in obj.EnumerateObject())
                if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return p.Value;
            return null;
        }
    }
}
