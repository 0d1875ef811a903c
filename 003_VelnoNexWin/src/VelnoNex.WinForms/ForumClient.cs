/*
 * Signs a user in to the forum and fills the shared session from the reply, refreshes the profile
 * flags later, and fetches captchas and registers accounts. Login and profile refresh go through
 * ApiClient.Call, while captcha and registration call the forum host directly through ApiRawAsync
 * and decode the reply with ParseApi. RefreshProfileAsync does nothing until a login has set
 * SessionState.ForumToken. Every public method catches its failures. It reports them as a false
 * result with a message, or, for the refresh, by leaving the session as it was.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelnoNex.Win
{
    /// <summary>论坛登录（server_api action=login），token 与游戏侧共用一套。</summary>
    public static class ForumClient
    {
        public const string ForumBase = "https://forum.example";

        /// <summary>
        /// One shared client serves every direct forum call. A request that exceeds 20 seconds
        /// throws, and the callers turn that into a failure message.
        /// </summary>
        private static readonly HttpClient _apiHttp = new HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };

        public static async Task<(bool ok, string msg)> LoginAsync(string user, string pass)
        {
            try
            {
                // An ApiException keeps its own message for the user; any other exception gets the
                // generic server-offline text.
                var data = await ApiClient.Call("login", new { user, pass });
                string token = data.TryGetProperty("token", out var t) && t.GetString() is string s ? s : "";
                // A missing or empty token counts as a failed login, and the reply's msg, or a
                // default text, is returned.
                if (token.Length == 0)
                {
                    string msg = data.TryGetProperty("msg", out var m) && m.GetString() is string ms ? ms : "登录失败";
                    return (false, msg);
                }
                // If the reply has no string name, the typed user name is used for both the forum
                // and the game name.
                string name = data.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : user;
                SessionState.ForumToken = token;
                SessionState.ForumUser = name;
                SessionState.GameName = name;
                // A missing or JSON-null gender falls back to male.
                SessionState.Gender = data.TryGetProperty("gender", out var g) ? g.GetString() ?? "male" : "male";
                // Only a JSON literal true makes the user an admin; a string such as "true" does
                // not.
                SessionState.IsAdmin = data.TryGetProperty("is_admin", out var a) && a.ValueKind == JsonValueKind.True;
                SessionStore.Save(token, name);
                return (true, "登录成功，欢迎 " + name);
            }
            catch (ApiException ex) { return (false, ex.Message); }
            catch { return (false, "登录失败，请确认服务器在线"); }
        }

        /// <summary>刷新性别、管理员与会员标记。</summary>
        public static async Task RefreshProfileAsync()
        {
            if (string.IsNullOrEmpty(SessionState.ForumToken)) return;
            try
            {
                var d = await ApiClient.Call("profile", new { user = SessionState.GameName, pass = SessionState.ForumToken });
                // Fields missing from the reply leave the current gender and admin values as they
                // are, but the premium flag is always recalculated.
                if (d.TryGetProperty("user", out var u))
                {
                    if (u.TryGetProperty("gender", out var g) && g.ValueKind == JsonValueKind.String)
                        SessionState.Gender = g.GetString() ?? "male";
                    if (u.TryGetProperty("is_admin", out var ia))
                        SessionState.IsAdmin = ia.ValueKind == JsonValueKind.True;
                    var vipFp = u.TryGetProperty("vip_level", out var vf) && vf.ValueKind == JsonValueKind.Number ? vf.GetInt32() : 0;
                    // Premium needs both member_active to be true and vip_level to be exactly 3.
                    // For example, active with level 2 gives false.
                    SessionState.IsPremiumMember = u.TryGetProperty("member_active", out var va) && va.ValueKind == JsonValueKind.True && vipFp == 3;
                }
            }
            catch { }
        }

        /// <summary>直连论坛域名。</summary>
        private static async Task<string> ApiRawAsync(HttpMethod method, string path, string? jsonBody)
        {
            // The path is joined to ForumBase as is, so it must start with a slash.
            using var req = new HttpRequestMessage(method, ForumBase + path);
            req.Headers.TryAddWithoutValidation("User-Agent", "SurfCenterWindows/1.0");
            if (jsonBody != null)
                req.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
            using var resp = await _apiHttp.SendAsync(req);
            // The body is read whatever the HTTP status, so error replies still reach ParseApi.
            return await resp.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Splits the reply into code, message and data. The code is -1 when it is absent or not a
        /// number, and the message falls back from msg to error. Text that cannot be parsed gives
        /// -1, a fixed message and default data.
        /// </summary>
        private static (int code, string msg, JsonElement data) ParseApi(string txt)
        {
            try
            {
                using var doc = JsonDocument.Parse(txt);
                var r = doc.RootElement;
                int code = -1;
                if (r.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number) code = c.GetInt32();
                string msg = UiKit.Str(r, "msg");
                if (msg.Length == 0) msg = UiKit.Str(r, "error");
                // Clone is required because the document is disposed when this method returns;
                // without it the returned element would point into freed memory.
                JsonElement data = r.TryGetProperty("data", out var d) ? d.Clone() : default;
                return (code, msg, data);
            }
            catch { return (-1, "返回内容无法解析", default); }
        }

        public static async Task<(bool ok, string id, string question, string msg)> NewCaptchaAsync()
        {
            try
            {
                var (code, msg, data) = ParseApi(await ApiRawAsync(HttpMethod.Get, "/api/captcha", null));
                // Success needs code 0, an object in data, and a non-empty id and question;
                // anything else reports the server message or a default.
                if (code == 0 && data.ValueKind == JsonValueKind.Object)
                {
                    string id = UiKit.Str(data, "captcha_id");
                    string question = UiKit.Str(data, "question");
                    if (id.Length > 0 && question.Length > 0) return (true, id, question, "");
                }
                return (false, "", "", msg.Length > 0 ? msg : "取不到验证码");
            }
            catch (Exception ex) { return (false, "", "", "取不到验证码：" + ex.Message); }
        }

        public static async Task<(bool ok, string msg)> RegisterAsync(string user, string pass, string captchaId, string captcha)
        {
            try
            {
                // auto_login is sent as the string "1".
                var body = JsonSerializer.Serialize(new { user, pass, captcha_id = captchaId, captcha, auto_login = "1" });
                var (code, msg, _) = ParseApi(await ApiRawAsync(HttpMethod.Post, "/api/register", body));
                if (code == 0)
                    return (true, msg.Length > 0 ? msg : "注册成功");
                return (false, msg.Length > 0 ? msg : "注册失败");
            }
            catch (Exception ex) { return (false, "注册失败：" + ex.Message); }
        }
    }
}
