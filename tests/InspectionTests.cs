/*
 * Tests inspection acts. ShipWithItems seeds a ship with a short item (Жилет, 3 of 4) and a full
 * one (Плот, 1 of 1), and Act creates a draft act for that ship through the API. The tests then
 * open, fill, complete and print acts from the main form, or check the server's completion rules.
 * Reports' text and state labels are checked with no window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BoatAppNative;
using Xunit;

public class InspectionTests {
 static Dictionary<string,object> ShipWithItems(){var ship=Fleet.NewShip("Осмотр");Fleet.Item(Data.I(ship,"id"),"Жилет","required_qty",4,"actual_qty",3);Fleet.Item(Data.I(ship,"id"),"Плот","required_qty",1,"actual_qty",1);return ship;}
 static List<Dictionary<string,object>> Acts(Dictionary<string,object> ship){return Fleet.List("/api/inspections?ship_id="+ship["id"]);}
 /// <summary>
 /// Number A-&lt;ship id&gt; lets a test find its own act; the act is dated today.
 /// </summary>
 static Dictionary<string,object> Act(Dictionary<string,object> ship){return Fleet.Call(Fleet.Admin,"/api/inspections","POST",Data.Map("ship_id",ship["id"],"number","A-"+ship["id"],"date",Fleet.Day(0),"inspector","Петров"));}
 // The quantity is typed into the cell as a user does, and the cell is left in edit mode.
 static Action<Form> Fill(string qty,string state,string comment){return f=>{var grid=Ui.Grid(f);grid.Rows[0].Cells["state"].Value=state;grid.Rows[0].Cells["comment"].Value=comment;Ui.Controls(f).OfType<TextBox>().Last().Text="Итог";grid.CurrentCell=grid.Rows[0].Cells["qty"];grid.BeginEdit(true);grid.EditingControl.Text=qty;};}

 [Fact] public void NewActIsADraftListedOnTheActsTab(){
  var ship=ShipWithItems();
  // The inspector field starts with the signed-in administrator's name.
  new Ui().Then(f=>{Assert.Equal("Администратор",Ui.Field(f,"Инспектор").Text);Ui.Edit("Номер акта","А-7")(f);}).Main(async main=>{
   await Ui.Ship(main,Data.S(ship,"name"));await Ui.Press(main,"Осмотр (акт)…");var acts=Ui.Grid(main,1);
   // The date cell holds a DateTime value, not text.
   Assert.Equal(new[]{"А-7"},Ui.Column(acts,"Номер"));Assert.Equal(DateTime.Today,acts.Rows[0].Cells["Дата"].Value);
   Assert.Equal("Администратор",Ui.Column(acts,"Инспектор")[0]);Assert.Equal("Черновик",Ui.Column(acts,"Состояние")[0]);
  });
  var items=Data.Rows(((Dictionary<string,object>)Acts(ship).Single()["snapshot"])["items"]);
  // Each item's actual quantity is copied into the snapshot as found_qty, and every item starts
  // unchecked.
  Assert.Equal(new[]{"Жилет:3:unchecked","Плот:1:unchecked"},items.Select(i=>Data.S(i,"name")+":"+Data.I(i,"found_qty")+":"+Data.S(i,"state")));
 }

 /// <summary>
 /// The quantities abc and then -1 are refused with the same message; 2 is saved with completion
 /// ticked and confirmed, after which the act opens read-only.
 /// </summary>
 [Fact] public void DraftIsFilledInCheckedAndCompleted(){
  var ship=ShipWithItems();Act(ship);bool lockedAfter=false;Form form=null;
  var ui=new Ui()
   .Then(f=>{form=f;Fill("abc","Не годен","Порван")(f);Ui.Click(f,"Сохранить");})
   .Then(box=>{Ui.Ok(box);Ui.After(()=>{Fill("-1","Не годен","Порван")(form);Ui.Click(form,"Сохранить");});})
   .Then(box=>{Ui.Ok(box);Ui.After(()=>{Fill("2","Не годен","Порван")(form);((CheckBox)Ui.Field(form,"Завершить осмотр (после сохранения нельзя редактировать)")).Checked=true;Ui.Click(form,"Сохранить");});})
   .Then(Ui.Yes)
   .Then(f=>{lockedAfter=Ui.Grid(f).ReadOnly&&!Ui.Controls(f).OfType<Button>().Any(b=>b.Text=="Сохранить");Ui.Click(f,"Закрыть");});
  ui.Main(async main=>{
   await Ui.Ship(main,Data.S(ship,"name"));((TabControl)Ui.Controls(main).OfType<TabControl>().First()).SelectedIndex=1;await Ui.Idle(main);
   Ui.Choose(Ui.Grid(main,1),"Номер","A-"+ship["id"]);await Ui.Press(main,"Открыть акт");
   Assert.Equal("Завершён",Ui.Column(Ui.Grid(main,1),"Состояние")[0]);
   await Ui.Press(main,"Открыть акт");
  });
  // The first two messages are the refusals of abc and -1.
  Assert.Equal(Enumerable.Repeat("Фактическое количество должно быть целым числом от 0.",2),ui.Messages.Take(2));Assert.True(lockedAfter);
  var act=Acts(ship).Single();var first=Data.Rows(((Dictionary<string,object>)act["snapshot"])["items"])[0];
  // Version 2 is expected after the creation and the single accepted save.
  Assert.Equal(new object[]{"completed","Итог",2,"fail","Порван",2},new object[]{Data.S(act,"status"),Data.S(act,"summary"),Data.I(first,"found_qty"),Data.S(first,"state"),Data.S(first,"comment"),Data.I(act,"version")});
 }

 [Fact] public void ActIsPrintedToThePdfPrinter(){
  // PDF output is counted in the PDF folder under the user profile; the count before printing is
  // zero when the folder is absent.
  var ship=ShipWithItems();Act(ship);var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"PDF");
  var before=Directory.Exists(folder)?Directory.GetFiles(folder).Length:0;
  new Ui().Then(f=>Ui.Click(f,"OK")).Main(async main=>{
   await Ui.Ship(main,Data.S(ship,"name"));((TabControl)Ui.Controls(main).OfType<TabControl>().First()).SelectedIndex=1;await Ui.Idle(main);
   await Ui.Press(main,"Печать / PDF");
  });
  // Polls up to 100 times at 200 ms, about 20 seconds, until the folder exists and holds a new
  // file.
  for(int i=0;i<100&&(!Directory.Exists(folder)||Directory.GetFiles(folder).Length==before);i++)System.Threading.Thread.Sleep(200);
  Assert.Equal(before+1,Directory.GetFiles(folder).Length);
 }

 [Fact] public void ReportLabelsStatesAndMarksDrafts(){
  // note and defect share one label, and an unknown state such as broken reads like unchecked.
  Assert.Equal(new[]{"Годен","Замечание","Замечание","Не годен","Не проверено","Не проверено"},new[]{"ok","note","defect","fail","unchecked","broken"}.Select(Reports.State));
  var act=Data.Map("number","5","status","draft","date","2026-12-01","inspector","Петров","summary","","snapshot",Data.Map("ship",Data.Map("name","Мурман"),"items",new object[]{Data.Map("name","Жилет","state","defect","comment","Порван")}));
  // A draft gets the ЧЕРНОВИК prefix, and the item's defect state appears under its label in the
  // result line.
  Assert.StartsWith("ЧЕРНОВИК · АКТ ОСМОТРА 5",Reports.Text(act));Assert.Contains("Результат: Замечание",Reports.Text(act));
  act["status"]="completed";Assert.StartsWith("АКТ ОСМОТРА 5",Reports.Text(act));
 }

 [Fact] public void CompletionNeedsItsRightAndACompletedActRefusesWrites(){
  // This viewer has its own write and report rights but not the completion right.
  var ship=ShipWithItems();var act=Act(ship);var writer=Fleet.Person("viewer","inspections.write","reports.read");
  // Asking to complete without that right is 403.
  Assert.Equal(403,Fleet.Refused(()=>Fleet.Call(writer,"/api/inspections/"+act["id"],"PUT",Data.Map("version",act["version"],"summary","","complete",true,"findings",new object[0]))).Status);
  // A plain save is allowed and returns the next version, which is used below.
  var saved=Fleet.Call(writer,"/api/inspections/"+act["id"],"PUT",Data.Map("version",act["version"],"summary","Черновик","complete",false,"findings",new object[0]));
  var done=Fleet.Call(Fleet.Admin,"/api/inspections/"+act["id"],"PUT",Data.Map("version",saved["version"],"summary","","complete",true,"findings",new object[0]));
  // Even with its current version, a completed act refuses changes with 409.
  Assert.Equal(409,Fleet.Refused(()=>Fleet.Call(Fleet.Admin,"/api/inspections/"+act["id"],"PUT",Data.Map("version",done["version"],"summary","x","complete",false,"findings",new object[0]))).Status);
 }
}
