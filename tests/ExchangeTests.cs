/*
 * Covers Excel import and integration keys. Workbook fills a copy of the server's own template,
 * and Preview posts it under a source name and unwraps task failures into ApiError. The tests
 * either drive the window's exchange and key tabs or call the import and key endpoints directly.
 * Import rows are matched per source, so the same workbook is unchanged under the source that
 * loaded it and new under another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BoatAppNative;
using ClosedXML.Excel;
using Xunit;

public class ExchangeTests {
 /// <summary>
 /// A GUID prefix gives each call its own file in the temp folder.
 /// </summary>
 static string Temp(string name){return Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")+name);}
 // A filled-in copy of the server's template: one ship and one item under it.
 static byte[] Workbook(string ship,string shipName,int qty,string shipOfItem=null){
  using(var book=new XLWorkbook(new MemoryStream(Fleet.Admin.Bytes("/api/import/template.xlsx").Result))){
   var s=book.Worksheet("ships");s.Cell(2,1).Value=ship;s.Cell(2,2).Value=shipName;
   // Equipment cells are addressed by the header names in row 1, so the template's column order
   // does not matter; ship cells sit at fixed columns 1 and 2.
   var e=book.Worksheet("equipment");var head=e.Row(1).CellsUsed().ToDictionary(c=>c.GetString(),c=>c.Address.ColumnNumber);
   // shipOfItem lets the item name a ship external id other than the sheet's own, as
   // BatchesFollowTheirRows does with missing.
   e.Cell(2,head["external_id"]).Value=ship+"-1";e.Cell(2,head["ship_external_id"]).Value=shipOfItem??ship;e.Cell(2,head["name"]).Value="Плот";e.Cell(2,head["category"]).Value=MainForm.Categories[1];e.Cell(2,head["unit"]).Value="шт.";e.Cell(2,head["required_qty"]).Value=qty;
   var bytes=new MemoryStream();book.SaveAs(bytes);return bytes.ToArray();}
 }
 /// <summary>
 /// Like Fleet.Call, this unwraps the AggregateException from Result, so Refused sees the ApiError
 /// itself.
 /// </summary>
 static Dictionary<string,object> Preview(string source,byte[] book){try{return (Dictionary<string,object>)Fleet.Admin.Call("/api/import/excel/preview?source="+source,"POST",null,book).Result;}catch(AggregateException e){throw e.InnerException;}}

 [Fact] public void TemplateIsSavedAndAWorkbookIsCheckedAndLoaded(){
  string template=Temp("template.xlsx"),file=Temp("fleet.xlsx"),ship="S"+Guid.NewGuid().ToString("N").Substring(0,6);File.WriteAllBytes(file,Workbook(ship,"Импорт "+ship,2));
  string checkedText=null,loadedText=null;var ui=new Ui();
  ui.Then(ui.Flow(async admin=>{
    ((TabControl)Ui.Controls(admin).OfType<TabControl>().First()).SelectedIndex=2;var preview=Ui.Controls(admin).OfType<TextBox>().First(t=>t.Multiline);
    Ui.Click(admin,"Скачать шаблон Excel");await Ui.Until(()=>File.Exists(template));
    // The confirm button enables once the check has run; the preview text is kept for the asserts
    // below.
    Ui.Click(admin,"Открыть и проверить .xlsx");await Ui.Until(()=>Ui.Button(admin,"Подтвердить загрузку").Enabled);checkedText=preview.Text;
    Ui.Click(admin,"Подтвердить загрузку");await Ui.Until(()=>preview.Text.StartsWith("Загрузка завершена"));loadedText=preview.Text;
   }))
   .Then(Ui.File(template,"Save")).Then(Ui.File(file,"Open")).Then(Ui.Yes)
   .Main(async main=>{await Ui.Press(main,"Администрирование");await Ui.Ship(main,"Импорт "+ship);Assert.Equal(new[]{"Плот"},Ui.Column(Ui.Grid(main),"Наименование"));});
  // The saved template has exactly the sheets ships and equipment, in that order.
  using(var book=new XLWorkbook(template))Assert.Equal(new[]{"ships","equipment"},book.Worksheets.Select(w=>w.Name));
  Assert.Contains("СОЗДАТЬ · "+ship+Environment.NewLine+"name: Импорт "+ship,checkedText);Assert.Contains("required_qty: 2",checkedText);
  // Created: 2 counts the ship and its one item.
  Assert.Equal("Загрузка завершена. Создано: 2, обновлено: 0, без изменений: 0",loadedText);
 }

 [Fact] public void KeyIsShownOnceListedRevokedAndDescribed(){
  string name="Ключ "+Guid.NewGuid().ToString("N").Substring(0,6),token=null,doc=Temp("api.md");var ui=new Ui();
  ui.Then(ui.Flow(async admin=>{
    ((TabControl)Ui.Controls(admin).OfType<TabControl>().First()).SelectedIndex=3;var keys=Ui.Grid(admin,2);Func<string,string> state=column=>Convert.ToString(keys.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>Convert.ToString(r.Cells["Название"].Value)==name)?.Cells[column].Value);
    // Write was allowed in the key form, hence read-and-write access.
    Ui.Click(admin,"Создать ключ");await Ui.Until(()=>state("Состояние")=="Активен");Assert.Equal("Чтение и запись",state("Доступ"));
    Ui.Choose(keys,"Название",name);Ui.Click(admin,"Отозвать ключ");await Ui.Until(()=>state("Состояние")=="Отозван");
    Ui.Click(admin,"Описание API");await Ui.Until(()=>File.Exists(doc));
   }))
   .Then(Ui.Edit("Название",name,"Источник, например onec","onec","Разрешить запись",true,"Срок действия, дней (1–365)",30))
   .Then(f=>{var box=(TextBox)Ui.Field(f,"Ключ");Assert.True(box.ReadOnly);token=box.Text;Ui.Click(f,"Закрыть");})
   .Then(Ui.Yes).Then(Ui.File(doc,"Save"))
   .Main(main=>Ui.Press(main,"Администрирование"));
  // The token starts with bak_ and is absent from the key listing, so it is shown only at
  // creation, in the read-only box.
  Assert.StartsWith("bak_",token);Assert.DoesNotContain(token,Fleet.Admin.Json.Serialize(Fleet.List("/api/integration/keys")));
  Assert.StartsWith("# BoatApp integration keys",File.ReadAllText(doc));
  // 366 days is one over the 1–365 range, so the server answers 400.
  Assert.Equal(400,Fleet.Refused(()=>Fleet.Call(Fleet.Admin,"/api/integration/keys","POST",Data.Map("name","x","source","y","can_write",false,"days",366))).Status);
 }

 [Fact] public void BatchesFollowTheirRows(){
  string ship="R"+Guid.NewGuid().ToString("N").Substring(0,6);
  // The item names ship missing, which is found neither in the workbook nor among stored ships, so
  // the preview returns one error and no batch.
  var broken=Preview("erp",Workbook(ship,"Правила "+ship,2,"missing"));
  Assert.Null(broken["batch_id"]);Assert.Contains("не найдено",Data.S(Data.Rows(broken["errors"]).Single(),"message"));
  var first=Preview("erp",Workbook(ship,"Правила "+ship,2));
  // A batch is committed only under the source it was previewed with; another source gets 404.
  Assert.Equal(404,Fleet.Refused(()=>Fleet.Call(Fleet.Admin,"/api/import/excel/commit/"+first["batch_id"]+"?source=other","POST")).Status);
  Fleet.Call(Fleet.Admin,"/api/import/excel/commit/"+first["batch_id"]+"?source=erp","POST");
  // A batch commits once; a second commit is 409.
  Assert.Equal(409,Fleet.Refused(()=>Fleet.Call(Fleet.Admin,"/api/import/excel/commit/"+first["batch_id"]+"?source=erp","POST")).Status);
  // Same source and same data: the ship and the item are both unchanged.
  Assert.Equal(new[]{"unchanged","unchanged"},Data.Rows(Preview("erp",Workbook(ship,"Правила "+ship,2))["rows"]).Select(r=>Data.S(r,"action")));
  // Source crm has none of these external ids yet, so both rows are creates.
  Assert.Equal(new[]{"create","create"},Data.Rows(Preview("crm",Workbook(ship,"Правила "+ship,2))["rows"]).Select(r=>Data.S(r,"action")));
  // The quantity goes from 2 to 5, so the item row, which comes last, is an update carrying both
  // before and new data.
  var changed=Data.Rows(Preview("erp",Workbook(ship,"Правила "+ship,5))["rows"]).Last();
  Assert.Equal("update",Data.S(changed,"action"));Assert.Equal(2,Data.I((Dictionary<string,object>)changed["before"],"required_qty"));Assert.Equal(5,Data.I((Dictionary<string,object>)changed["data"],"required_qty"));
  var key=Fleet.Call(Fleet.Admin,"/api/integration/keys","POST",Data.Map("name","Отзыв "+ship,"source","erp","can_write",false,"days",1));
  var made=Fleet.List("/api/integration/keys").Last();Assert.True(Data.B(made,"active"));
  Fleet.Call(Fleet.Admin,"/api/integration/keys/"+made["id"]+"/revoke","POST");
  // Revoking leaves the key listed but inactive.
  Assert.False(Data.B(Fleet.List("/api/integration/keys").Single(k=>Data.I(k,"id")==Data.I(made,"id")),"active"));
 }
}
