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
        .ToList();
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
    return item;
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
    return body;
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

// Inspections
app.MapGet("/api/inspections", (HttpContext c, int ship_id) => { db.Me(c); return db.Inspections.Where(i => i.ShipId == ship_id).OrderByDescending(i => i.Id); });
app.MapPost("/api/inspections", async (HttpContext c) => {
    var user = db.Need(c, "inspections.write");
    var act = await Store.Read<Inspection>(c);
    var ship = db.Writable(act.ShipId);
    Store.Required(act.Number, "Номер акта"); Store.Required(act.Date, "Дата"); Store.Required(act.Inspector, "Инспектор");
    act.Id = ++db.LastId; act.Version = 1; act.Status = "draft"; act.Summary = "";
    // The act keeps the ship and its items as they are now, so later changes leave it as it was.
    act.Snapshot = new Snapshot { Ship = new { ship.Name, ship.ShipType, ship.CallSign, ship.HomePort },
        Items = db.Items.Where(i => i.ShipId == ship.Id).OrderBy(i => i.Category).ThenBy(i => i.Name)
            .Select(i => new Finding { ItemId = i.Id, Name = i.Name, Location = i.Location, RequiredQty = i.RequiredQty, FoundQty = i.ActualQty, Unit = i.Unit }).ToList() };
    db.Inspections.Add(act);
    db.Write(user, "inspection.create", "Акт осмотра создан", new { act.Id, act.ShipId, act.Number });
    return act;
});
app.MapPut("/api/inspections/{id:int}", async (HttpContext c, int id) => {
    var user = db.Need(c, "inspections.write");
    var act = db.Inspections.FirstOrDefault(i => i.Id == id) ?? throw new Refused(404, "Акт не найден");
    var body = await Store.Read<InspectionIn>(c);
    if (act.Status != "draft") throw new Refused(409, "Акт завершён: изменения недоступны");
    Store.Current(act.Version, body.Version);
    if (body.Complete && !db.Effective(user).Contains("inspections.complete")) throw new Refused(403, "Недостаточно прав для завершения осмотра");
    foreach (var f in body.Findings ?? new()) {
        var item = act.Snapshot.Items.FirstOrDefault(i => i.ItemId == f.ItemId) ?? throw new Refused(400, "Позиция не входит в акт");
        if (f.FoundQty < 0) throw new Refused(400, "Фактическое количество должно быть целым числом от 0.");
        if (!Finding.States.Contains(f.State)) throw new Refused(400, "Неизвестный результат осмотра: " + f.State);
        (item.FoundQty, item.State, item.Comment) = (f.FoundQty, f.State, f.Comment ?? "");
    }
    act.Summary = body.Summary ?? ""; act.Version++;
    if (body.Complete) act.Status = "completed";
    db.Write(user, body.Complete ? "inspection.complete" : "inspection.update", body.Complete ? "Осмотр завершён" : "Акт осмотра изменён", new { act.Id, act.Number });
    return act;
});

// Administration: employees and the audit log
app.MapGet("/api/users", (HttpContext c) => { db.Admin(c); return db.Users.Select(db.Row); });
app.MapPost("/api/users", async (HttpContext c) => {
    var admin = db.Admin(c);
    var body = await Store.Read<UserIn>(c);
    Store.Required(body.Login, "Логин");
    if (db.Users.Any(u => string.Equals(u.Login, body.Login, StringComparison.OrdinalIgnoreCase))) throw new Refused(409, "Логин уже занят");
    Store.Password(body.Password);
    var user = new User { Id = ++db.LastId, Login = body.Login!.Trim(), Hash = Store.Hash(body.Password!) };
    db.Apply(user, body);
    db.Users.Add(user);
    db.Write(admin, "user.create", "Сотрудник добавлен", new { user.Id, user.Login, user.Role });
    return db.Row(user);
});
app.MapPut("/api/users/{id:int}", async (HttpContext c, int id) => {
    var admin = db.Admin(c);
    var user = db.Users.FirstOrDefault(u => u.Id == id) ?? throw new Refused(404, "Сотрудник не найден");
    var body = await Store.Read<UserIn>(c);
    Store.Current(user.Version, body.Version);
    db.Apply(user, body);
    user.Active = body.Active; user.Version++;
    // A blocked employee is signed out everywhere at once.
    if (!user.Active) db.EndSessions(user);
    db.Write(admin, "user.update", "Права сотрудника изменены", new { user.Id, user.Login, user.Role, user.Permissions, user.Active });
    return db.Row(user);
});
app.MapPost("/api/users/{id:int}/password", async (HttpContext c, int id) => {
    var admin = db.Admin(c);
    var user = db.Users.FirstOrDefault(u => u.Id == id) ?? throw new Refused(404, "Сотрудник не найден");
    var body = await Store.Read<UserIn>(c);
    Store.Current(user.Version, body.Version);
    Store.Password(body.Password);
    user.Hash = Store.Hash(body.Password!); user.Version++;
    db.Write(admin, "user.password", "Пароль изменён", new { user.Id, user.Login });
    return db.Row(user);
});
app.MapPost("/api/users/{id:int}/revoke-sessions", (HttpContext c, int id) => {
    var admin = db.Admin(c);
    var user = db.Users.FirstOrDefault(u => u.Id == id) ?? throw new Refused(404, "Сотрудник не найден");
    int ended = db.EndSessions(user);
    db.Write(admin, "user.revoke", "Сессии завершены", new { user.Id, user.Login, ended });
    return db.Row(user);
});
app.MapGet("/api/audit", (HttpContext c, int? offset, string? actor, string? action) => {
    db.Admin(c);
    return Enumerable.Reverse(db.Audit)
        .Where(a => string.IsNullOrEmpty(actor) || a.Actor.Contains(actor, StringComparison.OrdinalIgnoreCase))
        .Where(a => string.IsNullOrEmpty(action) || a.Action.Contains(action, StringComparison.OrdinalIgnoreCase) || a.ActionLabel.Contains(action, StringComparison.OrdinalIgnoreCase))
        .Skip(Math.Max(0, offset ?? 0)).Take(100);
});

Exchange.Map(app, db);

// Updates: the release is the installer's stand-in (stubs/Setup); size and hash come from its bytes.
var release = Environment.GetEnvironmentVariable("BOATAPP_STUB_VERSION") ?? "1.1.0";
var setup = Environment.GetEnvironmentVariable("BOATAPP_STUB_SETUP") ?? Path.Combine(AppContext.BaseDirectory, "../../../../Setup/bin/Release/net48/Setup.exe");
app.MapGet("/static/downloads/windows-update.json", (HttpContext c) => {
    var bytes = File.ReadAllBytes(setup);
    return new { Version = release, Url = $"https://{c.Request.Host}/static/downloads/BoatApp-Native-Setup-{release}.exe", Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), Size = bytes.Length };
});
app.MapGet("/static/downloads/BoatApp-Native-Setup-{version}.exe", (string version) =>
    version == release ? Results.File(File.ReadAllBytes(setup), "application/octet-stream") : Results.NotFound());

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
    [JsonIgnore] public DateOnly? DueDate => ExpiryDate == null ? NextTestDate : NextTestDate == null || ExpiryDate < NextTestDate ? ExpiryDate : NextTestDate;
    public int? DaysRemaining => DueDate == null ? null : DueDate.Value.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber;
    public string State => DaysRemaining < 0 ? "overdue" : ActualQty < RequiredQty ? "shortage" : DaysRemaining <= 30 ? "soon" : DueDate != null ? "ok" : "unknown";
    static readonly string[] States = { "overdue", "shortage", "soon", "ok", "unknown" };
    // Ascending order of a sort key; ties go by name, then id. A missing date sorts after every date.
    public static Comparison<Item> Order(string sort) {
        Func<Item, IComparable?> key = sort switch {
            "state" => i => Array.IndexOf(States, i.State), "due_date" => i => i.DueDate, "name" => i => i.Name,
            "location" => i => i.Location ?? "", "required_qty" => i => i.RequiredQty, "actual_qty" => i => i.ActualQty, "unit" => i => i.Unit,
            "expiry_date" => i => i.ExpiryDate, "last_test_date" => i => i.LastTestDate, "next_test_date" => i => i.NextTestDate,
            "notes" => i => i.Notes ?? "", "category" => i => i.Category, _ => throw new Refused(400, "Неизвестная сортировка: " + sort) };
        return (a, b) => {
            IComparable? x = key(a), y = key(b);
            int r = x == null ? (y == null ? 0 : 1) : y == null ? -1 : x is string s ? string.Compare(s, (string)y, StringComparison.CurrentCultureIgnoreCase) : x.CompareTo(y);
            return r != 0 ? r : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) is var n && n != 0 ? n : a.Id.CompareTo(b.Id);
        };
    }
}

class Inspection { public int Id, ShipId, Version; public string Number = "", Date = "", Inspector = "", Status = "draft", Summary = ""; public Snapshot Snapshot = new(); }
class Snapshot { public object Ship = new(); public List<Finding> Items = new(); }
class Finding {
    public static readonly string[] States = { "unchecked", "ok", "note", "fail" };
    public int ItemId, RequiredQty, FoundQty; public string Name = "", Unit = "", State = "unchecked", Comment = ""; public string? Location;
}
class InspectionIn { public int Version; public string? Summary; public bool Complete; public List<Finding>? Findings; }

class UserIn { public string? Login, Password, FullName, Role; public List<string>? Permissions; public bool Active; public int Version; }

class AuditEntry { public int Id; public string At = "", Actor = "", Action = "", ActionLabel = ""; public object? Details; }

class Store {
    public static readonly string[] Permissions = { "ships.write", "equipment.write", "inspections.write", "inspections.complete", "reports.read" };
    static readonly Dictionary<string, string[]> Roles = new() {
        ["viewer"] = new[] { "reports.read" },
        ["inspector"] = new[] { "equipment.write", "inspections.write", "inspections.complete", "reports.read" },
        ["admin"] = Permissions };
    public List<User> Users = new(); public Dictionary<string, int> Tokens = new(); public List<Ship> Ships = new(); public List<Item> Items = new(); public List<Inspection> Inspections = new();
    public List<AuditEntry> Audit = new(); public int LastId, Revision = 1;
    public List<Key> Keys = new(); public Dictionary<string, Batch> Batches = new();
    public Dictionary<(string Source, string Entity, string ExternalId), int> Imported = new();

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
    public object Row(User u) => new { u.Id, u.Login, u.FullName, u.Role, u.Permissions, EffectivePermissions = Effective(u), u.Active, Sessions = Tokens.Count(t => t.Value == u.Id), u.Version };
    public static void Password(string? password) { if ((password ?? "").Length < 12) throw new Refused(400, "Пароль должен быть не короче 12 символов"); }
    public void Apply(User user, UserIn body) {
        if (body.Role == null || !Roles.ContainsKey(body.Role)) throw new Refused(400, "Неизвестная роль");
        if (body.Permissions != null && body.Permissions.Except(Permissions).Any()) throw new Refused(400, "Неизвестное право");
        (user.FullName, user.Role, user.Permissions) = (body.FullName ?? "", body.Role, body.Permissions);
    }
    public int EndSessions(User user) { var mine = Tokens.Where(t => t.Value == user.Id).Select(t => t.Key).ToList(); mine.ForEach(t => Tokens.Remove(t)); return mine.Count; }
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
