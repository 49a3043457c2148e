// Part of the BoatApp server stub: the Excel exchange and the integration keys of ../shared/API.md.
using System.Globalization;
using System.Security.Cryptography;
using ClosedXML.Excel;

static class Exchange {
    static readonly string[] ShipFields = { "name", "ship_type", "call_sign", "home_port", "notes" };
    static readonly string[] ItemFields = { "ship_external_id", "name", "category", "location", "unit", "required_qty", "actual_qty", "expiry_date", "last_test_date", "test_interval_months", "notes" };
    static readonly string[] Whole = { "required_qty", "actual_qty", "test_interval_months" }, Dates = { "expiry_date", "last_test_date" };

    public static void Map(WebApplication app, Store db) {
        app.MapGet("/api/import/template.xlsx", (HttpContext c) => {
            db.Admin(c);
            using var book = new XLWorkbook();
            foreach (var (sheet, fields) in new[] { ("ships", ShipFields), ("equipment", ItemFields) }) {
                var ws = book.AddWorksheet(sheet);
                var headers = new[] { "external_id" }.Concat(fields).ToArray();
                for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
            }
            var stream = new MemoryStream(); book.SaveAs(stream);
            return Results.File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "BoatApp-import.xlsx");
        });
        app.MapPost("/api/import/excel/preview", async (HttpContext c, string source) => {
            db.Admin(c);
            Store.Required(source, "Источник");
            var bytes = new MemoryStream(); await c.Request.Body.CopyToAsync(bytes);
            XLWorkbook book;
            try { book = new XLWorkbook(bytes); } catch (Exception) { throw new Refused(400, "Файл не является книгой Excel (.xlsx)"); }
            using (book) return Preview(db, source, book);
        });
        app.MapPost("/api/import/excel/commit/{batch}", (HttpContext c, string batch, string source) => {
            var admin = db.Admin(c);
            if (!db.Batches.TryGetValue(batch, out var b) || b.Source != source) throw new Refused(404, "Пакет загрузки не найден");
            if (b.Used) throw new Refused(409, "Этот пакет уже загружен");
            b.Used = true;
            foreach (var row in b.Rows.Where(r => r.Action != "unchanged")) Apply(db, source, row);
            var counts = new { Created = b.Rows.Count(r => r.Action == "create"), Updated = b.Rows.Count(r => r.Action == "update"), Unchanged = b.Rows.Count(r => r.Action == "unchanged") };
            db.Write(admin, "import.commit", "Загрузка из Excel", new { source, counts.Created, counts.Updated, counts.Unchanged });
            return counts;
        });
        app.MapGet("/api/integration/keys", (HttpContext c) => { db.Admin(c); return db.Keys.Select(k => new { k.Id, k.Name, k.Source, k.CanWrite, Active = !k.Revoked && k.Expires > DateTime.Now }); });
        app.MapPost("/api/integration/keys", async (HttpContext c) => {
            var admin = db.Admin(c);
            var body = await Store.Read<Key>(c);
            Store.Required(body.Name, "Название"); Store.Required(body.Source, "Источник");
            if (body.Days < 1 || body.Days > 365) throw new Refused(400, "Срок действия — от 1 до 365 дней");
            // The key itself is shown once; only its hash stays on the server.
            var token = "bak_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            var key = new Key { Id = ++db.LastId, Name = body.Name, Source = body.Source, CanWrite = body.CanWrite, Expires = DateTime.Now.AddDays(body.Days), Hash = Store.Hash(token) };
            db.Keys.Add(key);
            db.Write(admin, "key.create", "Ключ интеграции создан", new { key.Id, key.Name, key.Source, key.CanWrite, body.Days });
            return new { Token = token };
        });
        app.MapPost("/api/integration/keys/{id:int}/revoke", (HttpContext c, int id) => {
            var admin = db.Admin(c);
            var key = db.Keys.FirstOrDefault(k => k.Id == id) ?? throw new Refused(404, "Ключ не найден");
            key.Revoked = true;
            db.Write(admin, "key.revoke", "Ключ интеграции отозван", new { key.Id, key.Name });
            return new { ok = true };
        });
    }

    static string Text(IXLCell cell) {
        var v = cell.Value;
        return v.IsDateTime ? v.GetDateTime().ToString("yyyy-MM-dd") : v.IsNumber ? v.GetNumber().ToString(CultureInfo.InvariantCulture) : v.IsBlank ? "" : v.ToString().Trim();
    }

    static object Preview(Store db, string source, XLWorkbook book) {
        var errors = new List<object>(); var rows = new List<ImportRow>();
        var fileShips = new HashSet<string>();
        foreach (var (entity, fields) in new[] { ("ships", ShipFields), ("equipment", ItemFields) }) {
            if (!book.TryGetWorksheet(entity, out var ws)) { errors.Add(new { Entity = entity, Row = 0, Message = "Нет листа " + entity }); continue; }
            var columns = ws.Row(1).CellsUsed().ToDictionary(c => Text(c), c => c.Address.ColumnNumber);
            foreach (var line in ws.RowsUsed().Where(r => r.RowNumber() > 1)) {
                string Cell(string f) => columns.TryGetValue(f, out var n) ? Text(line.Cell(n)) : "";
                void Fail(string message) => errors.Add(new { Entity = entity, Row = line.RowNumber(), Message = message });
                var externalId = Cell("external_id");
                var data = new Dictionary<string, object?>();
                foreach (var f in fields) {
                    var text = Cell(f);
                    if (Whole.Contains(f)) { if (int.TryParse(text == "" ? "0" : text, out var n) && n >= 0) data[f] = n; else Fail(f + ": нужно целое число от 0"); }
                    else if (Dates.Contains(f)) { if (text == "") data[f] = null; else if (DateOnly.TryParse(text, CultureInfo.InvariantCulture, out var d)) data[f] = d.ToString("yyyy-MM-dd"); else Fail(f + ": нужна дата ГГГГ-ММ-ДД"); }
                    else data[f] = text;
                }
                if (externalId == "") { Fail("Не указан external_id"); continue; }
                if (rows.Any(r => r.Entity == entity && r.ExternalId == externalId)) { Fail("external_id повторяется: " + externalId); continue; }
                foreach (var f in entity == "ships" ? new[] { "name" } : new[] { "name", "category", "unit" }) if (Convert.ToString(data[f]) == "") Fail("Не заполнено поле " + f);
                var ship = Convert.ToString(data.GetValueOrDefault("ship_external_id")) ?? "";
                if (entity == "equipment" && !fileShips.Contains(ship) && !db.Imported.ContainsKey((source, "ships", ship))) Fail("Судно " + ship + " не найдено в файле и не загружалось из этого источника");
                if (entity == "ships") fileShips.Add(externalId);
                // A row is matched to what this source imported before under the same external_id.
                var before = db.Imported.TryGetValue((source, entity, externalId), out var id) ? Current(db, source, entity, id) : null;
                var action = before == null ? "create" : fields.All(f => Equals(before[f], data[f])) ? "unchanged" : "update";
                rows.Add(new ImportRow { Entity = entity, ExternalId = externalId, Action = action, Data = data, Before = before });
            }
        }
        string? batch = null;
        if (errors.Count == 0) { batch = Guid.NewGuid().ToString("N"); db.Batches[batch] = new Batch { Source = source, Rows = rows }; }
        return new { BatchId = batch, Errors = errors, Rows = rows };
    }

    static Dictionary<string, object?>? Current(Store db, string source, string entity, int id) {
        if (entity == "ships") {
            var s = db.Ships.FirstOrDefault(x => x.Id == id);
            return s == null ? null : new() { ["name"] = s.Name, ["ship_type"] = s.ShipType ?? "", ["call_sign"] = s.CallSign ?? "", ["home_port"] = s.HomePort ?? "", ["notes"] = s.Notes ?? "" };
        }
        var i = db.Items.FirstOrDefault(x => x.Id == id);
        return i == null ? null : new() {
            ["ship_external_id"] = db.Imported.FirstOrDefault(m => m.Key.Source == source && m.Key.Entity == "ships" && m.Value == i.ShipId).Key.ExternalId ?? "",
            ["name"] = i.Name, ["category"] = i.Category, ["location"] = i.Location ?? "", ["unit"] = i.Unit, ["required_qty"] = i.RequiredQty, ["actual_qty"] = i.ActualQty,
            ["expiry_date"] = i.ExpiryDate?.ToString("yyyy-MM-dd"), ["last_test_date"] = i.LastTestDate?.ToString("yyyy-MM-dd"), ["test_interval_months"] = i.TestIntervalMonths, ["notes"] = i.Notes ?? "" };
    }

    static void Apply(Store db, string source, ImportRow row) {
        string S(string f) => Convert.ToString(row.Data[f]) ?? "";
        DateOnly? D(string f) => row.Data[f] == null ? null : DateOnly.Parse(S(f), CultureInfo.InvariantCulture);
        var key = (source, row.Entity, row.ExternalId);
        if (row.Entity == "ships") {
            var ship = db.Imported.TryGetValue(key, out var id) ? db.Ships.First(s => s.Id == id) : new Ship { Id = ++db.LastId };
            (ship.Name, ship.ShipType, ship.CallSign, ship.HomePort, ship.Notes) = (S("name"), S("ship_type"), S("call_sign"), S("home_port"), S("notes"));
            ship.Version++;
            if (!db.Ships.Contains(ship)) { db.Ships.Add(ship); db.Imported[key] = ship.Id; }
        } else {
            var item = db.Imported.TryGetValue(key, out var id) ? db.Items.First(i => i.Id == id) : new Item { Id = ++db.LastId };
            item.ShipId = db.Imported[(source, "ships", S("ship_external_id"))];
            (item.Name, item.Category, item.Location, item.Unit, item.Notes) = (S("name"), S("category"), S("location"), S("unit"), S("notes"));
            (item.RequiredQty, item.ActualQty, item.TestIntervalMonths) = ((int)row.Data["required_qty"]!, (int)row.Data["actual_qty"]!, (int)row.Data["test_interval_months"]!);
            (item.ExpiryDate, item.LastTestDate) = (D("expiry_date"), D("last_test_date"));
            item.Version++;
            if (!db.Items.Contains(item)) { db.Items.Add(item); db.Imported[key] = item.Id; }
        }
    }
}

class ImportRow {
    [System.Text.Json.Serialization.JsonIgnore] public string Entity = "";
    public string Action = "", ExternalId = ""; public Dictionary<string, object?> Data = new(); public Dictionary<string, object?>? Before;
}
class Batch { public string Source = ""; public List<ImportRow> Rows = new(); public bool Used; }
class Key {
    public int Id, Days; public string Name = "", Source = ""; public bool CanWrite, Revoked; public DateTime Expires;
    [System.Text.Json.Serialization.JsonIgnore] public string Hash = "";
}
