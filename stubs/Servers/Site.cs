/*
 * Serves a few marketplace pages from the data file. A login post checks the marketplace
 * credentials stored under users, records a random session id under siteSessions and sets it as a
 * cookie. The three myroom pages redirect to the login form with a returnUrl until that cookie
 * names a live session.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Servers;

/// The few itemmania.com pages ItemManiaChatLauncher uses: the login form, its post, the pages
/// behind sign-in and logout. Sessions live in the data file under siteSessions.
internal static class Site
{
    private const string Cookie = "IM_SESSION";
    private const string LoginForm = "/portal/user/p_login_form.html";

    internal static Res Handle(Req request)
    {
        JsonObject data = Store.Load();
        JsonObject sessions = Store.Child(data, "siteSessions");
        string session = ReadCookie(request);
        string? signedIn = session.Length > 0 ? (string?)sessions[session] : null;
        switch (request.Path)
        {
            case LoginForm:
                return Page(signedIn, "로그인",
                    "<form name=\"g_LOGIN_FORM\" method=\"post\" action=\"/portal/user/login_check.html\">" +
                    "<input type=\"hidden\" name=\"returnUrl\" value=\"" + Html(Store.Form(request.Query).GetValueOrDefault("returnUrl") ?? "") + "\">" +
                    "<input type=\"text\" id=\"user_id\" name=\"user_id\"> <input type=\"password\" id=\"user_password\" name=\"user_password\">" +
                    " <button type=\"submit\">로그인</button></form>");
            case "/portal/user/login_check.html" when request.Method == "POST":
            {
                Dictionary<string, string> form = Store.Form(request.Body);
                string? id = FindCredential(data, form.GetValueOrDefault("user_id") ?? "", form.GetValueOrDefault("user_password") ?? "");
                if (id == null) return Page(null, "로그인 실패", "<script>alert('아이디 또는 비밀번호가 올바르지 않습니다.');</script>");
                session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                sessions[session] = id;
                Store.Save(data);
                return new Res(302, "text/html; charset=utf-8", "", "Location: " + SameSite(form.GetValueOrDefault("returnUrl")),
                    "Set-Cookie: " + Cookie + "=" + session + "; Path=/; Secure; HttpOnly");
            }
            case "/portal/user/logout.html":
                if (signedIn != null)
                {
                    sessions.Remove(session);
                    Store.Save(data);
                }
                return new Res(302, "text/html; charset=utf-8", "", "Location: /", "Set-Cookie: " + Cookie + "=; Path=/; Secure; HttpOnly; Max-Age=0");
            case "/myroom/sell/sell_regist.html" or "/myroom/chat/list.html" or "/myroom/chat/new_chat.html" when signedIn == null:
                return new Res(302, "text/html; charset=utf-8", "",
                    "Location: " + LoginForm + "?returnUrl=" + Uri.EscapeDataString("https://" + request.Host + request.Target));
            case "/myroom/sell/sell_regist.html":
                return Page(signedIn, "판매 등록", "<h1>판매 등록</h1>");
            case "/myroom/chat/list.html":
                return Page(signedIn, "채팅 목록", "<h1>채팅 목록</h1>");
            case "/myroom/chat/new_chat.html":
            {
                Dictionary<string, string> query = Store.Form(request.Query);
                string shown = string.Join(" ", new[] { "tid", "type", "channel_no", "c_type" }
                    .Where(query.ContainsKey).Select(key => "<span id=\"" + key + "\">" + key + "=" + Html(query[key]) + "</span>"));
                return Page(signedIn, "채팅", "<h1>채팅</h1><p>" + shown + "</p>");
            }
            case "/":
                return Page(signedIn, "아이템매니아", "<h1>아이템매니아 (stand-in)</h1>");
        }
        return new Res(404, "text/html; charset=utf-8", "<!DOCTYPE html><title>404</title>");
    }

    private static string? FindCredential(JsonObject data, string id, string password)
    {
        foreach ((_, JsonNode? user) in Store.Child(data, "users"))
        {
            foreach ((_, JsonNode? credential) in Store.Child(user!.AsObject(), "marketplaceCredentials"))
            {
                if (string.Equals((string?)credential?["id"], id.Trim(), StringComparison.OrdinalIgnoreCase) && (string?)credential?["password"] == password)
                    return (string?)credential?["id"];
            }
        }
        return null;
    }

    /// Only a return address on this site is followed; anything else goes to the home page.
    private static string SameSite(string? url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == "https" && uri.Host is "www.itemmania.com" or "itemmania.com")
            return uri.AbsoluteUri;
        return url != null && url.StartsWith('/') && !url.StartsWith("//", StringComparison.Ordinal) ? url : "/";
    }

    private static string ReadCookie(Req request) =>
        (request.Headers.GetValueOrDefault("Cookie") ?? "").Split(';').Select(part => part.Trim())
            .Where(part => part.StartsWith(Cookie + "=", StringComparison.Ordinal)).Select(part => part[(Cookie.Length + 1)..]).FirstOrDefault() ?? "";

    private static Res Page(string? signedIn, string title, string body) => new(200, "text/html; charset=utf-8",
        "<!DOCTYPE html><html lang=\"ko\"><head><meta charset=\"utf-8\"><title>" + title + "</title></head><body>" +
        (signedIn == null ? "" : "<p>" + Html(signedIn) + " 님 <a href=\"/portal/user/logout.html\">로그아웃</a></p>") +
        body + "</body></html>");

    private static string Html(string text) => WebUtility.HtmlEncode(text);
}
