// Replaces the BoatApp server, which can't be had here: a small working server with the calls of
// ../shared/API.md, its data in memory. It listens on https://localhost (port BOATAPP_STUB_PORT,
// 443 by default) with a self-signed certificate made at each start and written as PEM to
// BOATAPP_STUB_CERT (default localhost.pem beside the program), for the scripts to trust.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

var options = new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory };
var builder = WebApplication.CreateBuilder(options);
var certificate = Certificate.Make(Environment.GetEnvironmentVariable("BOATAPP_STUB_CERT") ?? Path.Combine(AppContext.BaseDirectory, "localhost.pem"));
var port = int.Parse(Environment.GetEnvironmentVariable("BOATAPP_STUB_PORT") ?? "443");
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => Store.Configure(o.SerializerOptions));
var app = builder.Build();
var db = new Store();
var gate = new SemaphoreSlim(1);

// One request at a time keeps the in-memory data consistent; a refusal becomes {"error": ...}.
app.Use(async (context, next) => {
    await gate.WaitAsync();
    try { await next(); }
    catch (Refused r) { context.Response.StatusCode = r.Status; await context.Response.WriteAsJsonAsync(new { error = r.Message }); }
    finally { gate.Release(); }
});
app.UseStaticFiles();

// Sign-in
app.MapPost("/api/login", async (HttpContext c) => {
    var body = await Store.Read<LoginIn>(c);
    var user = db.Users.FirstOrDefault(u => u.Login == body.Login && u.Hash == Store.Hash(body.Password ?? ""));
    if (user == null) throw new Refused(401, "Неверный логин или пароль");
    if (!user.Active) throw new Refused(403, "Доступ сотрудника заблокирован");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    db.Tokens[token] = user.Id;
    db.Write(user, "login", "Вход", new { user.Login });
    return new { AccessToken = token };
});
app.MapPost("/api/logout", (HttpContext c) => {
    var user = db.Me(c);
    db.Tokens.Remove(Store.Bearer(c));
    db.Write(user, "logout", "Выход", new { user.Login });
    return new { ok = true };
});
app.MapGet("/api/me", (HttpContext c) => db.View(db.Me(c)));
app.MapGet("/api/changes", (HttpContext c) => new { Revision = db.Revision.ToString(), User = db.View(db.Me(c)) });

// Ships
app.MapGet("/api/ships", (HttpContext c) => { db.Me(c); return db.Ships.OrderBy(s => s.Name).ThenBy(s => s.Id); });
app.MapPost("/api/ships", async (HttpContext c) => {
    var user = db.Need(c, "ships.write");
    var ship = await Store.Read<Ship>(c);
    Store.Required(ship.Name, "Название");
    ship.Id = ++db.LastId; ship.Version = 1; ship.Archived = false;
    db.Ships.Add(ship);
    db.Write(user, "ship.create", "Судно добавлено", new { ship.Id, ship.Name });
    return ship;
});
app.MapPut("/api/ships/{id:int}", async (HttpContext c, int id) => {
    var user = db.Need(c, "ships.write");
    var ship = db.Ships.FirstOrDefault(s => s.Id == id) ?? throw new Refused(404, "Судно не найдено");
    var body = await Store.Read<Ship>(c);
    Store.Required(body.Name, "Название");
    Store.Current(ship.Version, body.Version);
    (ship.Name, ship.ShipType, ship.CallSign, ship.HomePort, ship.Notes, ship.Archived) = (body.Name, body.ShipType, body.CallSign, body.HomePort, body.Notes, body.Archived);
    ship.Version++;
    db.Write(user, "ship.update", "Судно изменено", new { ship.Id, ship.Name, ship.Archived });
    return ship;
});

// Equipment
app.MapGet("/api/equipment-page", (HttpContext c, int ship_id, int? offset, int? limit, string? sort, bool? descending, string? search, string? category) => {
    db.Me(c);
    var own = db.Items.Where(i => i.ShipId == ship_id).ToList();
    var found = own.Where(i => string.IsNullOrEmpty(category) || i.Category == category)
        .Where(i => string.IsNullOrEmpty(search) || new[] { i.Name, i.Location, i.Notes }.Any(t => (t ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)))
        .Select(i => i.View()).ToList();
    found.Sort(Item.Order(sort ?? "category"));
    if (descending == true) found.Reverse();
    int size = limit is > 0 ? limit.Value : 100, total = found.Count;
    // An offset past the end goes back to the start of the last page.
    int start = Math.Max(0, Math.Min(offset ?? 0, total == 0 ? 0 : (total - 1) / size * size));
    return new { Items = found.Skip(start).Take(size), Total = total, Offset = start, Categories = own.Select(i => i.Category).Distinct().OrderBy(x => x) };
});
app.MapPost("/api/equipment", async (HttpContext c) => {
    var user = db.Need(c, "equipment.write");
    var item = await Store.Read<Item>(c);
    db.Check(item);
    item.Id = ++db.LastId; item.Version = 1;
    db.Items.Add(item);
    db.Write(user, "equipment.create", "Имущество добавлено", new { item.Id, item.ShipId, item.Name });
    return item.View();
});
app.MapPut("/api/equipment/{id:int}", async (HttpContext c, int id) => {
    var user = db.Need(c, "equipment.write");
    var item = db.Items.FirstOrDefault(i => i.Id == id) ?? throw new Refused(404, "Позиция не найдена");
    var body = await Store.Read<Item>(c);
    db.Writable(item.ShipId);
    db.Check(body);
    Store.Current(item.Version, body.Version);
    body.Id = id; body.Version = item.Version + 1;
    db.Items[db.Items.IndexOf(item)] = body;
    db.Write(user, "equipment.update", "Имущество изменено", new { body.Id, body.ShipId, body.Name });
    return body.View();
});
app.MapDelete("/api/equipment/{id:int}", (HttpContext c, int id, int version) => {
    var user = db.Need(c, "equipment.write");
    var item = db.Items.FirstOrDefault(i => i.Id == id) ?? throw new Refused(404, "Позиция не найдена");
    db.Writable(item.ShipId);
    Store.Current(item.Version, version);
    db.Items.Remove(item);
    db.Write(user, "equipment.delete", "Имущество удалено", new { item.Id, item.ShipId, item.Name });
    return new { ok = true };
});

app.Run();

class Refused(int status, string message) : Exception(message) { public int Status = status; }

class LoginIn { public string? Login; public string? Password; }

class Ship { public int Id; public string Name = ""; public string? ShipType, CallSign, HomePort, Notes; public bool Archived; public int Version; }

class User {
    public int Id; public string Login = "", FullName = "", Role = "viewer"; public List<string>? Permissions; public bool Active = true; public int Version = 1;
    [JsonIgnore] public string Hash = "";
}

class Item {
    public int Id, ShipId; public string Name = "", Category = "", Unit = ""; public string? Location, Notes;
    public int RequiredQty, ActualQty, TestIntervalMonths, Version; public DateOnly? ExpiryDate, LastTestDate;
    public DateOnly? NextTestDate => LastTestDate != null && TestIntervalMonths > 0 ? LastTestDate.Value.AddMonths(TestIntervalMonths) : null;
    public DateOnly? DueDate => ExpiryDate == null ? NextTestDate : NextTestDate == null || ExpiryDate < NextTestDate ? ExpiryDate : NextTestDate;
    public int? DaysRemaining => DueDate == null ? null : DueDate.Value.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber;
    public string State => DaysRemaining < 0 ? "overdue" : ActualQty < RequiredQty ? "shortage" : DaysRemaining <= 30 ? "soon" : DueDate != null ? "ok" : "unknown";
    public ItemView View() => new(this);
    static readonly string[] States = { "overdue", "shortage", "soon", "ok", "unknown" };
    // Ascending order of a sort key; ties go by name, then id. A missing date sorts after every date.
    public static Comparison<ItemView> Order(string sort) {
        Func<Item, IComparable?> key = sort switch {
            "state" => i => Array.IndexOf(States, i.State), "due_date" => i => i.DueDate, "name" => i => i.Name,
            "location" => i => i.Location ?? "", "required_qty" => i => i.RequiredQty, "actual_qty" => i => i.ActualQty, "unit" => i => i.Unit,
            "expiry_date" => i => i.ExpiryDate, "last_test_date" => i => i.LastTestDate, "next_test_date" => i => i.NextTestDate,
            "notes" => i => i.Notes ?? "", "category" => i => i.Category, _ => throw new Refused(400, "Неизвестная сортировка: " + sort) };
        return (a, b) => {
            IComparable? x = key(a.Source), y = key(b.Source);
            int r = x == null ? (y == null ? 0 : 1) : y == null ? -1 : x is string s ? string.Compare(s, (string)y, StringComparison.CurrentCultureIgnoreCase) : x.CompareTo(y);
            return r != 0 ? r : string.Compare(a.Source.Name, b.Source.Name, StringComparison.CurrentCultureIgnoreCase) is var n && n != 0 ? n : a.Source.Id.CompareTo(b.Source.Id);
        };
    }
}

// What the client reads of an item: the stored fields and those computed from them today.
class ItemView(Item item) {
    [JsonIgnore] public Item Source = item;
    public int Id => Source.Id; public int ShipId => Source.ShipId; public string Name => Source.Name; public string Category => Source.Category;
    public string? Location => Source.Location; public string Unit => Source.Unit; public int RequiredQty => Source.RequiredQty; public int ActualQty => Source.ActualQty;
    public DateOnly? ExpiryDate => Source.ExpiryDate; public DateOnly? LastTestDate => Source.LastTestDate; public int TestIntervalMonths => Source.TestIntervalMonths;
    public DateOnly? NextTestDate => Source.NextTestDate; public string? Notes => Source.Notes; public string State => Source.State;
    public int? DaysRemaining => Source.DaysRemaining; public int Version => Source.Version;
}

class AuditEntry { public int Id; public string At = "", Actor = "", Action = "", ActionLabel = ""; public object? Details; }

class Store {
    public static readonly string[] Permissions = { "ships.write", "equipment.write", "inspections.write", "inspections.complete", "reports.read" };
    static readonly Dictionary<string, string[]> Roles = new() {
        ["viewer"] = new[] { "reports.read" },
        ["inspector"] = new[] { "equipment.write", "inspections.write", "inspections.complete", "reports.read" },
        ["admin"] = Permissions };
    public List<User> Users = new(); public Dictionary<string, int> Tokens = new(); public List<Ship> Ships = new(); public List<Item> Items = new();
    public List<AuditEntry> Audit = new(); public int LastId, Revision = 1;

    public Store() {
        // The one account a new server has; the README gives its pair.
        Users.Add(new User { Id = ++LastId, Login = "admin", FullName = "Администратор", Role = "admin", Hash = Hash("BoatApp-admin-2026") });
    }
    public static void Configure(JsonSerializerOptions o) { o.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower; o.IncludeFields = true; }
    public static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("boatapp-stub:" + password)));
    public static async Task<T> Read<T>(HttpContext c) where T : class {
        try { var o = new JsonSerializerOptions(); Configure(o); return await JsonSerializer.DeserializeAsync<T>(c.Request.Body, o) ?? throw new Refused(400, "Пустой запрос"); }
        catch (JsonException) { throw new Refused(400, "Некорректный запрос"); }
    }
    public static void Required(string? value, string label) { if (string.IsNullOrWhiteSpace(value)) throw new Refused(400, "Не заполнено поле «" + label + "»"); }
    public static void Current(int stored, int sent) { if (stored != sent) throw new Refused(409, "Запись изменена другим пользователем. Закройте карточку и откройте заново."); }
    public static string Bearer(HttpContext c) { var h = c.Request.Headers.Authorization.ToString(); return h.StartsWith("Bearer ") ? h[7..] : ""; }

    public User Me(HttpContext c) {
        var user = Tokens.TryGetValue(Bearer(c), out var id) ? Users.FirstOrDefault(u => u.Id == id) : null;
        if (user == null || !user.Active) throw new Refused(401, "Сессия завершена — войдите заново");
        return user;
    }
    public List<string> Effective(User u) => u.Role == "admin" ? Permissions.ToList() : u.Permissions ?? Roles[u.Role].ToList();
    public User Need(HttpContext c, string permission) {
        var user = Me(c);
        if (!Effective(user).Contains(permission)) throw new Refused(403, "Недостаточно прав");
        return user;
    }
    public User Admin(HttpContext c) { var user = Me(c); if (user.Role != "admin") throw new Refused(403, "Нужны права администратора"); return user; }
    public object View(User u) => new { u.Id, u.Login, u.FullName, u.Role, Permissions = Effective(u) };
    // Every write raises the revision and leaves an audit entry.
    public void Write(User actor, string action, string label, object details) {
        Revision++;
        Audit.Add(new AuditEntry { Id = Audit.Count + 1, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Actor = actor.Login, Action = action, ActionLabel = label, Details = details });
    }
    public Ship Writable(int shipId) {
        var ship = Ships.FirstOrDefault(s => s.Id == shipId) ?? throw new Refused(404, "Судно не найдено");
        if (ship.Archived) throw new Refused(409, "Судно в архиве: изменения недоступны");
        return ship;
    }
    public void Check(Item item) {
        Writable(item.ShipId);
        Required(item.Name, "Наименование"); Required(item.Category, "Категория"); Required(item.Unit, "Единица измерения");
        if (item.RequiredQty < 0 || item.ActualQty < 0 || item.TestIntervalMonths < 0) throw new Refused(400, "Количество и интервал не могут быть отрицательными");
    }
}

static class Certificate {
    // A new self-signed certificate for localhost at every start; none is committed.
    public static X509Certificate2 Make(string pemPath) {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddDnsName("localhost"); names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllText(pemPath, made.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
