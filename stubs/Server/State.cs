// Stand-in for the app's backend (not available here): the server's data, held in memory, and the
// rules it keeps (countries by dialling code, sell types, sign-in codes, sessions). Member names
// in lower case are the JSON member names the app reads (MessageModels.cs).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvaFen.Server;

public class Country
{
    public string ISO { get; set; }
    public string Name { get; set; }
    public List<int> Codes { get; set; } = new();
    public List<string> AreaCodes { get; set; } = new();
    public List<string> MobilePrefixes { get; set; } = new();
    public Dictionary<string, decimal> Rates { get; set; } = new();
    public List<string> AccessNumbers { get; set; } = new();
    [JsonIgnore] public long RatesModified { get; set; }
}

public class Links { public string Support { get; set; } public string Deposit { get; set; } public string Help { get; set; } public string Referral { get; set; } }

public class Account
{
    public string Phone { get; set; }
    public bool Push { get; set; }
    public bool Blocked { get; set; }
    public decimal? Balance { get; set; }
    public ProfileData Profile { get; set; }
}

public class SeedData
{
    public decimal StartingBalance { get; set; }
    public Links Links { get; set; } = new();
    public Dictionary<int, string> ContactTypes { get; set; } = new();
    public List<Country> Countries { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
}

public class ProfileData
{
    public string firstname { get; set; }
    public string lastname { get; set; }
    public string email { get; set; }
    public bool editable { get; set; }
    public string pin { get; set; }
    public string countrycode { get; set; }
    public bool isconfirmed { get; set; }
    public string referralnumber { get; set; }
    public bool blocked { get; set; }
}

public class BookPhone
{
    public int ID { get; set; }
    public string countrycode { get; set; }
    public string contact { get; set; }
    public string local { get; set; }
    public string formatted { get; set; }
    public string selltype { get; set; }
    public int type { get; set; }
    public bool isdeleted { get; set; }
    public bool isfavourite { get; set; }
    public string name { get; set; }
}

public class BookContact
{
    public int ID { get; set; }
    public string firstname { get; set; }
    public string lastname { get; set; }
    public long lastmodified { get; set; }
    public bool isdeleted { get; set; }
    public List<BookPhone> contact { get; set; } = new();
}

public class CallRecord
{
    public string CallerID { get; set; }
    public string LocalNumber { get; set; }
    public string TargetNumber { get; set; }
    public string SellType { get; set; }
    public string CountryFromISO { get; set; }
    public string CountryToISO { get; set; }
    public string CallDateTime { get; set; }
    public int Minutes { get; set; }
    public decimal Price { get; set; }
    public decimal Balance { get; set; }
}

public class User
{
    public int Id { get; set; }
    public string Phone { get; set; }
    public bool Push { get; set; }
    public bool Blocked { get; set; }
    public decimal Balance { get; set; }
    /// <summary>The sign-in code last sent; null once used.</summary>
    public string Code { get; set; }
    /// <summary>Null until the user has registered (PROFILE_POST) or is listed in the data file.</summary>
    public ProfileData Profile { get; set; }
    public List<BookContact> Book { get; } = new();
    /// <summary>Base64 photos by contact ID; 0 is the user's own photo.</summary>
    public Dictionary<long, string> Avatars { get; } = new();
    /// <summary>Calls in the order made (oldest first).</summary>
    public List<CallRecord> History { get; } = new();
    public List<string> Referrals { get; } = new();
    public List<string> EmailsSent { get; } = new();
}

public record RequestRecord(string Method, string Path, int Status);
public record SmsRecord(string Phone, string Code);

public class ServerState
{
    /// <summary>Every handler runs under this lock; take it to read users while the server runs.</summary>
    public readonly object Sync = new();
    public SeedData Data { get; }
    public Dictionary<string, User> Users { get; } = new();
    public List<RequestRecord> Requests { get; } = new();
    public List<SmsRecord> SmsSent { get; } = new();
    public List<JsonElement> SupportRequests { get; } = new();
    /// <summary>Where "sent" SMS lines go.</summary>
    public Action<string> Output { get; set; } = Console.WriteLine;

    private readonly Dictionary<string, (User user, string refresh)> _byAccess = new();
    private readonly Dictionary<string, (User user, string access)> _byRefresh = new();
    private int _nextUserId = 1001, _nextContactId = 1, _nextPhoneId = 1;

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null, DictionaryKeyPolicy = null, PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public ServerState(SeedData data)
    {
        Data = data;
        var now = Now();
        foreach (var c in data.Countries) c.RatesModified = now;
        foreach (var a in data.Accounts)
        {
            var u = NewUser(a.Phone);
            u.Push = a.Push; u.Blocked = a.Blocked;
            if (a.Balance.HasValue) u.Balance = a.Balance.Value;
            u.Profile = NewProfile(a.Profile ?? new ProfileData(), a.Phone);
        }
    }

    public static ServerState Load(string file) => new(JsonSerializer.Deserialize<SeedData>(File.ReadAllText(file), Json));

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // ---- for tests and the console (the provider's staff) ----
    public User FindUser(string digits) { lock (Sync) return Users.GetValueOrDefault(digits); }
    public string LastCode(string digits) { lock (Sync) return SmsSent.LastOrDefault(s => s.Phone == digits)?.Code; }
    public RequestRecord[] RequestLog() { lock (Sync) return Requests.ToArray(); }
    public bool Block(string digits) => Change(digits, u => u.Blocked = true);
    public bool Unblock(string digits) => Change(digits, u => u.Blocked = false);
    /// <summary>The user opened the confirmation link of the e-mail.</summary>
    public bool ConfirmEmail(string digits) => Change(digits, u => { if (u.Profile != null) u.Profile.isconfirmed = true; });
    /// <summary>A deposit reached the account.</summary>
    public bool Credit(string digits, decimal amount) => Change(digits, u => u.Balance += amount);
    public bool SetRate(string iso, string sellType, decimal price)
    {
        lock (Sync)
        {
            var c = Data.Countries.FirstOrDefault(x => x.ISO == iso);
            if (c == null) return false;
            c.Rates[sellType] = price;
            c.RatesModified = Now();
            return true;
        }
    }
    private bool Change(string digits, Action<User> act)
    {
        lock (Sync)
        {
            if (!Users.TryGetValue(digits ?? "", out var u)) return false;
            act(u);
            return true;
        }
    }

    // ---- rules ----
    public static bool IsPhone(string digits) => digits != null && digits.Length is >= 7 and <= 15 && digits.All(char.IsAsciiDigit);

    /// <summary>The country whose dialling code (and area code, where codes are shared) starts the digits.</summary>
    public Country CountryOf(string digits, out string national)
    {
        national = null;
        Country best = null;
        int bestScore = 0;
        foreach (var c in Data.Countries)
            foreach (var code in c.Codes.Select(x => x.ToString()))
            {
                if (!digits.StartsWith(code)) continue;
                var rest = digits.Substring(code.Length);
                bool byArea = c.AreaCodes.Count > 0;
                if (byArea && !c.AreaCodes.Any(rest.StartsWith)) continue;
                int score = code.Length * 2 + (byArea ? 1 : 0);
                if (score > bestScore) { bestScore = score; best = c; national = rest; }
            }
        return best;
    }

    public static string SellTypeOf(Country c, string national)
    {
        var type = c.MobilePrefixes.Any(national.StartsWith) ? "Mobile" : "Landline";
        return c.Rates.ContainsKey(type) ? type : c.Rates.Keys.FirstOrDefault();
    }

    public static string Format(Country c, string digits, string national) =>
        $"+{digits.Substring(0, digits.Length - national.Length)} {national}";

    /// <summary>The forwarding number for a call from the caller's country to the target digits.</summary>
    public static string AccessNumberFor(Country from, Country to, string target)
    {
        var pool = from?.AccessNumbers.Count > 0 ? from.AccessNumbers : to?.AccessNumbers ?? new List<string>();
        if (pool.Count == 0) return null;
        return pool[target.Sum(ch => ch - '0') % pool.Count];
    }

    public User NewUser(string digits)
    {
        var u = new User { Id = _nextUserId++, Phone = digits, Balance = Data.StartingBalance };
        Users[digits] = u;
        return u;
    }

    public ProfileData NewProfile(ProfileData p, string digits) => new()
    {
        firstname = p.firstname?.Trim() ?? "", lastname = p.lastname?.Trim() ?? "", email = p.email?.Trim() ?? "",
        countrycode = !string.IsNullOrEmpty(p.countrycode) ? p.countrycode : CountryOf(digits, out _)?.ISO,
        isconfirmed = p.isconfirmed,
        pin = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4"),
        referralnumber = NewReferral(),
    };

    private string NewReferral()
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        while (true)
        {
            var r = new string(Enumerable.Range(0, 6).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray());
            if (!Users.Values.Any(u => u.Profile?.referralnumber == r)) return r;
        }
    }

    public string SendCode(User u)
    {
        u.Code = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
        SmsSent.Add(new SmsRecord(u.Phone, u.Code));
        Output?.Invoke($"SMS to +{u.Phone}: your code is {u.Code}");
        return u.Code;
    }

    public int NextContactId() => _nextContactId++;
    public int NextPhoneId() => _nextPhoneId++;

    // ---- sessions ----
    public (string access, string refresh) OpenSession(User u)
    {
        var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _byAccess[access] = (u, refresh);
        _byRefresh[refresh] = (u, access);
        return (access, refresh);
    }

    public User UserOfToken(string access) => access != null && _byAccess.TryGetValue(access, out var s) ? s.user : null;

    public void CloseSession(string access)
    {
        if (access != null && _byAccess.Remove(access, out var s)) _byRefresh.Remove(s.refresh);
    }

    /// <summary>The user a refresh token belongs to, if it belongs to that phone number.</summary>
    public User UserOfRefresh(string refresh, string digits) =>
        refresh != null && _byRefresh.TryGetValue(refresh, out var s) && s.user.Phone == digits ? s.user : null;

    public void CloseRefresh(string refresh)
    {
        if (_byRefresh.Remove(refresh, out var s)) _byAccess.Remove(s.access);
    }
}
