// Stand-in for the app's backend (not available here): every path a MessageType description names
// (ObvaFen/Services/Enums/Enums.cs), each reply computed from the request and the state,
// in the shapes and statuses Parser.cs reads.
using System.Text;
using System.Text.Json;

namespace ObvaFen.Server;

public static class Api
{
    class ProfileWrap { public ProfileData profile { get; set; } }
    class BookMessage { public List<BookContact> book { get; set; } }
    class AvatarsMessage { public Dictionary<long, string> avatars { get; set; } }
    class HistoryRequest { public int pagesize { get; set; } public int pagenumber { get; set; } }
    class RatesRequest { public long lastmodified { get; set; } }
    class EvlaRequest { public List<string> phones { get; set; } public string clientregioncode { get; set; } }
    class ReferralMessage { public List<string> Referrals { get; set; } }

    /// <summary>Kestrel will not send a body with 205, which the app reads (AUTH_GET, PROFILE_POST):
    /// handlers answer this private code and ResetContentRewriter puts 205 on the wire.</summary>
    public const int ResetContentWithBody = 299;

    static IResult Reply(int status, object body) =>
        Results.Text(JsonSerializer.Serialize(body, ServerState.Json), "application/json", Encoding.UTF8,
            status == 205 ? ResetContentWithBody : status);

    static string Bearer(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;
    }

    static async Task<T> Body<T>(HttpContext c)
    {
        try { return await JsonSerializer.DeserializeAsync<T>(c.Request.Body, ServerState.Json); }
        catch (JsonException) { return default; }
    }

    static async Task<IFormCollection> Form(HttpContext c)
    {
        if (!c.Request.HasFormContentType) return null;
        try { return await c.Request.ReadFormAsync(); } catch (InvalidDataException) { return null; }
    }

    static string BlockedText(User u) => $"The account +{u.Phone} is blocked. Contact support to confirm it.";
    static object Tokens((string a, string r) t) => new { access_token = t.a, refresh_token = t.r, token_type = "bearer" };
    static object AuthError(string error, string text) => new { error, error_description = text, result = text };
    static bool IsEmail(string s) => s.IndexOf('@') > 0 && s.IndexOf('@') < s.Length - 1 && !s.Any(char.IsWhiteSpace);

    static ProfileData Out(User u) => u.Profile == null ? null : new ProfileData
    {
        firstname = u.Profile.firstname, lastname = u.Profile.lastname, email = u.Profile.email, pin = u.Profile.pin,
        countrycode = u.Profile.countrycode, isconfirmed = u.Profile.isconfirmed, referralnumber = u.Profile.referralnumber,
        blocked = u.Blocked, editable = !u.Blocked,
    };

    public static void Map(WebApplication app, ServerState s)
    {
        // Runs f for the user the Bearer token names, under the state lock; 401 without a valid token.
        IResult Authed(HttpContext c, Func<User, IResult> f)
        {
            lock (s.Sync)
            {
                var u = s.UserOfToken(Bearer(c));
                return u == null ? Reply(401, new { success = false, result = "Your session has ended. Please sign in again." }) : f(u);
            }
        }
        IResult Locked(Func<IResult> f) { lock (s.Sync) return f(); }

        // ---- before sign-in: no token needed ----
        app.MapGet("/api/countries", () => Locked(() => Reply(200, new
        {
            countries = s.Data.Countries.SelectMany(c => c.Codes.Select(code => new { c.ISO, c.Name, Code = code })),
        })));
        var flag = Convert.ToBase64String(Png.Blank(24, 16));
        app.MapGet("/api/flags", () => Locked(() => Reply(200, new
        {
            // One flag per dialling code, in the order of /api/countries: the nth flag of an ISO pairs with its nth code.
            flags = s.Data.Countries.SelectMany(c => c.Codes.Select(_ => new { c.ISO, c.Name, Base64EncodedFlag = flag })),
        })));
        app.MapGet("/api/support", (HttpContext c) => Locked(() =>
        {
            var u = s.UserOfToken(Bearer(c));
            return Reply(200, u == null ? s.Data.Links.Support : $"{s.Data.Links.Support}?phone={u.Phone}");
        }));
        app.MapPost("/api/support", async (HttpContext c) =>
        {
            var info = await Body<JsonElement?>(c);
            return Locked(() =>
            {
                if (info?.ValueKind != JsonValueKind.Object) return Reply(400, new { success = false, result = "Send the app and device details as a JSON object." });
                s.SupportRequests.Add(info.Value);
                var phone = info.Value.TryGetProperty("userphone", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : "";
                var url = $"{s.Data.Links.Support}?ticket={s.SupportRequests.Count}" + (string.IsNullOrEmpty(phone) ? "" : $"&phone={Uri.EscapeDataString(phone)}");
                return Reply(200, new { success = true, result = url });
            });
        });

        IResult Auth(string digits, bool onPush) => Locked(() =>
        {
            if (!ServerState.IsPhone(digits) || s.CountryOf(digits, out _) == null)
                return Reply(400, new { id = 0, success = false, result = $"+{digits} is not a phone number we serve.", isPush = false });
            var u = s.Users.GetValueOrDefault(digits) ?? s.NewUser(digits);
            int status = u.Profile != null ? 200 : 205;
            if (u.Push && !onPush)
                return Reply(status, new { id = 0, success = true, result = "We are confirming your number with a push message. Please wait.", isPush = true });
            s.SendCode(u);
            return Reply(status, new { id = u.Id, success = true, result = $"A code has been sent to +{digits} by SMS.", isPush = u.Push });
        });
        app.MapGet("/api/auth/{digits}", (string digits) => Auth(digits, false));
        app.MapGet("/api/auth/push/{digits}", (string digits) => Auth(digits, true));

        app.MapPost("/token", async (HttpContext c) =>
        {
            var f = await Form(c);
            return Locked(() =>
            {
                if (f == null) return Reply(400, AuthError("invalid_request", "Send a form with grant_type, username and password."));
                if (f["grant_type"] != "password") return Reply(400, AuthError("unsupported_grant_type", "Only grant_type=password is accepted here."));
                var u = int.TryParse(f["username"], out var id) ? s.Users.Values.FirstOrDefault(x => x.Id == id) : null;
                if (u == null) return Reply(400, AuthError("invalid_grant", "Unknown account. Enter your number again."));
                if (u.Code == null || f["password"] != u.Code) return Reply(400, AuthError("invalid_grant", "The code is wrong. Check the SMS and try again."));
                u.Code = null;
                return Reply(200, Tokens(s.OpenSession(u)));
            });
        });

        app.MapPost("/api/auth/refresh/{digits}", async (HttpContext c, string digits) =>
        {
            var f = await Form(c);
            return Locked(() =>
            {
                if (f == null || f["grant_type"] != "refresh_token") return Reply(400, AuthError("invalid_request", "Send a form with grant_type=refresh_token and refresh_token."));
                string token = f["refresh_token"];
                var u = s.UserOfRefresh(token, digits);
                if (u == null) return Reply(401, AuthError("invalid_grant", "Your session has ended. Please sign in again."));
                // The app shows `error` of a refused refresh.
                if (u.Blocked) return Reply(423, new { error = BlockedText(u), error_description = "account_blocked", result = BlockedText(u) });
                s.CloseRefresh(token);
                return Reply(200, Tokens(s.OpenSession(u)));
            });
        });

        app.MapGet("/api/logout", (HttpContext c) => Locked(() =>
        {
            var token = Bearer(c);
            var u = s.UserOfToken(token);
            s.CloseSession(token);
            return Reply(200, new { success = true, result = u == null ? "No session to close." : $"+{u.Phone} signed out." });
        }));

        // ---- profile ----
        app.MapGet("/api/profile", (HttpContext c) => Authed(c, u =>
            u.Blocked ? Reply(423, new { success = false, result = BlockedText(u) })
            : u.Profile == null ? Reply(404, new { success = false, result = "No profile yet: register first." })
            : Reply(200, new { profile = Out(u), result = "", success = true })));

        app.MapPost("/api/profile", async (HttpContext c) =>
        {
            var body = await Body<ProfileWrap>(c);
            return Authed(c, u =>
            {
                var p = body?.profile;
                if (p == null) return Reply(400, new { success = false, result = "Send {\"profile\":{...}}." });
                if (u.Blocked) { p.blocked = true; return Reply(423, new { profile = Out(u) ?? p, result = BlockedText(u), success = false }); }
                p.email = p.email?.Trim();
                string error = !string.IsNullOrEmpty(p.email) && !IsEmail(p.email) ? $"\"{p.email}\" is not an e-mail address."
                    : !string.IsNullOrEmpty(p.countrycode) && !s.Data.Countries.Any(x => x.ISO == p.countrycode) ? $"We do not serve the country \"{p.countrycode}\"."
                    : null;
                if (error != null) return Reply(422, new { profile = Out(u) ?? p, result = error, success = false });
                if (u.Profile == null)
                {
                    p.isconfirmed = false;
                    u.Profile = s.NewProfile(p, u.Phone);
                    return Reply(205, new { profile = Out(u), result = $"Welcome, {u.Profile.firstname}!".Replace(", !", "!"), success = true });
                }
                if (p.firstname != null) u.Profile.firstname = p.firstname.Trim();
                if (p.lastname != null) u.Profile.lastname = p.lastname.Trim();
                if (p.email != null && p.email != u.Profile.email) { u.Profile.email = p.email; u.Profile.isconfirmed = false; }
                if (!string.IsNullOrEmpty(p.countrycode)) u.Profile.countrycode = p.countrycode;
                return Reply(200, new { profile = Out(u), result = "Profile saved.", success = true });
            });
        });

        app.MapGet("/api/profile/email", (HttpContext c) => Authed(c, u =>
        {
            var email = u.Profile?.email;
            if (string.IsNullOrEmpty(email)) return Reply(422, new { success = false, result = "Add an e-mail address to your profile first." });
            if (u.Profile.isconfirmed) return Reply(200, new { success = true, result = $"Your e-mail {email} is already confirmed." });
            u.EmailsSent.Add(email);
            return Reply(200, new { success = true, result = $"We have sent a confirmation link to {email}." });
        }));

        // ---- reference data ----
        app.MapGet("/api/accessnumbers", (HttpContext c) => Authed(c, u =>
        {
            var own = s.CountryOf(u.Phone, out _);
            var list = own?.AccessNumbers.Count > 0 ? new List<Country> { own } : s.Data.Countries.Where(x => x.AccessNumbers.Count > 0).ToList();
            return Reply(200, new { direct = list.Select(x => new { Phones = x.AccessNumbers, x.ISO, x.Name }), result = "" });
        }));
        app.MapGet("/api/contacttypes", (HttpContext c) => Authed(c, u => Reply(200, new { types = s.Data.ContactTypes, result = "" })));

        app.MapPost("/api/rates", async (HttpContext c) =>
        {
            var body = await Body<RatesRequest>(c);
            return Authed(c, u =>
            {
                if (u.Blocked) return Reply(423, new { rates = Array.Empty<object>(), result = BlockedText(u) });
                if (body == null) return Reply(400, new { rates = Array.Empty<object>(), result = "Send {\"lastmodified\":<unix seconds>}." });
                var changed = s.Data.Countries.Where(x => body.lastmodified <= 0 || x.RatesModified >= body.lastmodified);
                return Reply(200, new { rates = changed.Select(x => new { CountryCode = x.ISO, rates = x.Rates }), result = "" });
            });
        });
        app.MapGet("/api/rates/{digits}", (HttpContext c, string digits) => Authed(c, u =>
        {
            if (string.IsNullOrEmpty(digits) || !digits.All(char.IsAsciiDigit))
                return Reply(400, new { rates = Array.Empty<object>(), result = "Dial digits only." });
            var country = s.CountryOf(digits, out var national);
            if (country == null) return Reply(200, new { rates = Array.Empty<object>(), result = $"No rates for +{digits}." });
            var first = national.Length > 0 ? ServerState.SellTypeOf(country, national) : null;
            var rates = country.Rates.OrderBy(r => r.Key == first ? 0 : 1).Select(r => new { selltype = r.Key, price = r.Value });
            return Reply(200, new { rates, result = country.Name });
        }));

        // ---- address book ----
        IResult Book(HttpContext c, string since) => Authed(c, u =>
        {
            long from = 0;
            if (since != null && !long.TryParse(since, out from)) return Reply(400, new { book = Array.Empty<object>(), result = "Append the time in unix seconds." });
            var book = since == null ? u.Book.Where(b => !b.isdeleted) : u.Book.Where(b => b.lastmodified >= from);
            return Reply(200, new { book, result = "" });
        });
        app.MapGet("/api/addressbook", (HttpContext c) => Book(c, null));
        app.MapGet("/api/addressbook/{since}", (HttpContext c, string since) => Book(c, since));
        app.MapPost("/api/addressbook", async (HttpContext c) =>
        {
            var body = await Body<BookMessage>(c);
            return Authed(c, u => body?.book == null
                ? Reply(400, new { success = false, result = "Send {\"book\":[...]}." })
                : SaveBook(s, u, body.book));
        });

        // ---- avatars ----
        app.MapPost("/api/avatars", async (HttpContext c) =>
        {
            var body = await Body<AvatarsMessage>(c);
            return Authed(c, u =>
            {
                if (body?.avatars == null) return Reply(400, new { success = false, result = "Send {\"avatars\":{\"<contact ID>\":\"<base64>\"}}." });
                foreach (var (id, photo) in body.avatars)
                {
                    if (id != 0 && !u.Book.Any(b => b.ID == id && !b.isdeleted)) return Reply(422, new { success = false, result = $"There is no contact {id} for this photo." });
                    if (string.IsNullOrEmpty(photo) || !Convert.TryFromBase64String(photo, new byte[photo.Length], out _))
                        return Reply(422, new { success = false, result = $"The photo for {id} is not base64." });
                }
                foreach (var (id, photo) in body.avatars) u.Avatars[id] = photo;
                return Reply(200, new { success = true, result = $"{body.avatars.Count} photo(s) saved." });
            });
        });
        app.MapGet("/api/avatars", (HttpContext c) => Authed(c, u => Reply(200, new
        {
            avatars = u.Avatars.Where(a => a.Key == 0 || u.Book.Any(b => b.ID == a.Key && !b.isdeleted)).ToDictionary(a => a.Key, a => a.Value),
        })));
        var defaultPhoto = Convert.ToBase64String(Png.Blank(64, 64));
        app.MapGet("/api/avatar", (HttpContext c) => Authed(c, u => Reply(200, new { avatar = defaultPhoto })));

        // ---- calls and money ----
        app.MapGet("/api/balance", (HttpContext c) => Authed(c, u => Reply(200, new { balance = u.Balance, result = "" })));
        app.MapPost("/api/evlavia", async (HttpContext c) =>
        {
            var body = await Body<EvlaRequest>(c);
            return Authed(c, u => body?.phones == null || body.phones.Count == 0
                ? Reply(400, new { phones = Array.Empty<object>(), result = "Send {\"phones\":[\"+...\"],\"clientregioncode\":\"...\"}." })
                : PlaceCalls(s, u, body.phones, body.clientregioncode));
        });
        app.MapPost("/api/callhistory", async (HttpContext c) =>
        {
            var body = await Body<HistoryRequest>(c);
            return Authed(c, u =>
            {
                if (body == null || body.pagesize < 0 || body.pagenumber < 0)
                    return Reply(400, new { history = Array.Empty<object>(), result = "Send {\"pagesize\":n,\"pagenumber\":n} with n >= 0." });
                var page = Enumerable.Reverse(u.History).Skip((int)Math.Min(int.MaxValue, (long)body.pagesize * body.pagenumber)).Take(body.pagesize);
                return Reply(200, new { history = page, result = "" });
            });
        });
        app.MapGet("/api/deposit", (HttpContext c) => Authed(c, u =>
            Reply(200, new { success = true, result = $"{s.Data.Links.Deposit}?account={u.Id}&phone={u.Phone}" })));
        app.MapPost("/api/help", (HttpContext c) => Authed(c, u =>
            Reply(200, new { success = true, result = $"{s.Data.Links.Help}?account={u.Id}&phone={u.Phone}" })));
        app.MapPost("/api/referrals", async (HttpContext c) =>
        {
            var body = await Body<ReferralMessage>(c);
            return Authed(c, u =>
            {
                if (body?.Referrals == null) return Reply(400, new { success = false, result = "Send {\"Referrals\":[...]}." });
                var numbers = body.Referrals.Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
                u.Referrals.AddRange(numbers);
                return Reply(200, new { success = true, result = $"{numbers.Count} invitation(s) with {s.Data.Links.Referral}{u.Profile?.referralnumber}" });
            });
        });
    }

    /// <summary>ADDRESSBOOK_POST: checks every entry first, then stores all or nothing.</summary>
    static IResult SaveBook(ServerState s, User u, List<BookContact> entries)
    {
        IResult Reject(string text) => Reply(422, new { success = false, result = text });
        foreach (var e in entries)
        {
            var stored = e.ID == 0 ? null : u.Book.FirstOrDefault(b => b.ID == e.ID);
            if (e.ID != 0 && stored == null) return Reject($"Contact {e.ID} does not exist.");
            if (e.isdeleted) continue;
            if (string.IsNullOrWhiteSpace(e.firstname) && string.IsNullOrWhiteSpace(e.lastname)) return Reject("A contact needs a name.");
            foreach (var p in e.contact ?? new())
            {
                if (p.ID != 0 && stored?.contact.Any(x => x.ID == p.ID) != true) return Reject($"Number {p.ID} is not in this contact.");
                if (p.isdeleted) continue;
                if (!s.Data.ContactTypes.ContainsKey(p.type)) return Reject($"Unknown number type {p.type}.");
                if (p.type == 2) { if (!string.IsNullOrEmpty(p.contact) && !IsEmail(p.contact)) return Reject($"\"{p.contact}\" is not an e-mail address."); continue; }
                if (!ServerState.IsPhone(p.contact)) return Reject($"\"{p.contact}\" is not a phone number: digits only, with the country code.");
                if (s.CountryOf(p.contact, out _) == null) return Reject($"We cannot call +{p.contact}.");
            }
        }
        var now = ServerState.Now();
        var home = s.CountryOf(u.Phone, out _);
        foreach (var e in entries)
        {
            var stored = e.ID == 0 ? null : u.Book.First(b => b.ID == e.ID);
            if (e.isdeleted)
            {
                if (stored != null) { stored.isdeleted = true; stored.lastmodified = now; u.Avatars.Remove(stored.ID); }
                continue;
            }
            if (stored == null) u.Book.Add(stored = new BookContact { ID = s.NextContactId() });
            stored.firstname = e.firstname?.Trim() ?? "";
            stored.lastname = e.lastname?.Trim() ?? "";
            stored.isdeleted = false;
            stored.lastmodified = now;
            foreach (var p in e.contact ?? new())
            {
                var sp = p.ID == 0 ? null : stored.contact.First(x => x.ID == p.ID);
                if (p.isdeleted || (p.type == 2 && string.IsNullOrEmpty(p.contact)))
                {
                    if (sp != null) stored.contact.Remove(sp);
                    continue;
                }
                if (sp == null) stored.contact.Add(sp = new BookPhone { ID = s.NextPhoneId() });
                sp.type = p.type; sp.contact = p.contact; sp.isfavourite = p.isfavourite; sp.name = p.name; sp.isdeleted = false;
                if (p.type == 2) { sp.countrycode = null; sp.selltype = null; sp.local = null; sp.formatted = p.contact; continue; }
                var country = s.CountryOf(p.contact, out var national);
                // Keep the country the user chose when it owns the dialling code (+1: US or CA).
                sp.countrycode = s.Data.Countries.FirstOrDefault(x => x.ISO == p.countrycode && x.Codes.Any(k => p.contact.StartsWith(k.ToString())))?.ISO ?? country.ISO;
                sp.selltype = ServerState.SellTypeOf(country, national);
                sp.local = ServerState.AccessNumberFor(home, country, p.contact);
                sp.formatted = string.IsNullOrWhiteSpace(p.formatted) ? ServerState.Format(country, p.contact, national) : p.formatted;
            }
        }
        return Reply(200, new { success = true, result = $"{entries.Count} contact(s) saved." });
    }

    /// <summary>EVLAVIA_POST: a forwarding number per dialled phone; each call is billed its first
    /// minute and enters the history at once.</summary>
    static IResult PlaceCalls(ServerState s, User u, List<string> phones, string region)
    {
        IResult Refuse(int status, string text) => Reply(status, new { phones = Array.Empty<object>(), result = text });
        if (u.Blocked) return Refuse(422, BlockedText(u));
        var regionDigits = new string((region ?? "").Where(char.IsAsciiDigit).ToArray());
        var from = (regionDigits.Length > 0 ? s.CountryOf(regionDigits, out _) : null) ?? s.CountryOf(u.Phone, out _);
        var calls = new List<(string target, Country to, string sell, decimal rate, string local)>();
        foreach (var phone in phones)
        {
            var digits = new string((phone ?? "").Where(char.IsAsciiDigit).ToArray());
            string national = null;
            var to = ServerState.IsPhone(digits) ? s.CountryOf(digits, out national) : null;
            if (to == null) return Refuse(422, $"Calls to {phone} are not supported.");
            var sell = ServerState.SellTypeOf(to, national);
            var local = ServerState.AccessNumberFor(from, to, digits);
            if (local == null) return Refuse(422, $"There is no access number for calls from {from?.Name ?? "your region"}.");
            calls.Add((digits, to, sell, to.Rates[sell], local));
        }
        if (calls.Sum(x => x.rate) > u.Balance)
            return Refuse(402, $"Your balance ${u.Balance:0.00} is too low for this call (${calls[0].rate:0.00##}/min). Please top up.");
        foreach (var call in calls)
        {
            u.Balance -= call.rate;
            u.History.Add(new CallRecord
            {
                CallerID = "+" + u.Phone, LocalNumber = call.local, TargetNumber = "+" + call.target, SellType = call.sell,
                CountryFromISO = from?.ISO, CountryToISO = call.to.ISO, CallDateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
                Minutes = 1, Price = call.rate, Balance = u.Balance,
            });
        }
        return Reply(200, new
        {
            phones = calls.Select(x => new { phone = "+" + x.target, local = x.local }),
            result = $"Calling +{calls[0].target} through {calls[0].local} at ${calls[0].rate:0.00##}/min.",
        });
    }
}
