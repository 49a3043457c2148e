/*
 * Fleet sets up and checks data through the client's own Api, signed in once as administrator for
 * the whole run. It unwraps failed task results so that Refused can catch ApiError and read its
 * HTTP status. ShipsAndEquipmentTests then covers ships and equipment from two sides: through the
 * main form and its cards, and directly against the server's rules for due dates, paging, sorting,
 * search, versions and archived ships. Random suffixes on names keep repeated runs apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using BoatAppNative;
using Xunit;

// Sets up data through the client's Api, as another client of the same server would.
static class Fleet {
 /// <summary>
 /// Created when Fleet is first used, and shared by every test and helper.
 /// </summary>
 public static readonly Api Admin=Ui.SignedIn();
 /// <summary>
 /// Result wraps a failure in AggregateException, so the inner exception is rethrown for Refused to
 /// catch; a response that is not a dictionary comes back as null from the as cast.
 /// </summary>
 public static Dictionary<string,object> Call(Api api,string path,string method="GET",object body=null){try{return api.Call(path,method,body).Result as Dictionary<string,object>;}catch(AggregateException e){throw e.InnerException;}}
 public static List<Dictionary<string,object>> List(string path){return Data.Rows(Admin.Call(path).Result);}
 // A new ship under a name of its own, so that runs against the same stub do not meet.
 public static Dictionary<string,object> NewShip(string name){return Call(Admin,"/api/ships","POST",Data.Map("name",name+" "+Guid.NewGuid().ToString("N").Substring(0,6)));}
 public static int Ship(string name){return Data.I(NewShip(name),"id");}
 /// <summary>
 /// The defaults make a valid item: first category, unit шт., and zero quantities and test
 /// interval. The pairs, each a key then a value, overwrite or add fields, for example required_qty
 /// 4 and actual_qty 3.
 /// </summary>
 public static Dictionary<string,object> Item(int ship,string name,params object[] pairs){var body=Data.Map("ship_id",ship,"name",name,"category",MainForm.Categories[0],"unit","шт.","required_qty",0,"actual_qty",0,"test_interval_months",0);var more=Data.Map(pairs);foreach(var p in more)body[p.Key]=p.Value;return Call(Admin,"/api/equipment","POST",body);}
 // A new employee with the role's rights, or with own ones when permissions are given; signed in.
 public static Api Person(string role,params string[] permissions){var login="u"+Guid.NewGuid().ToString("N").Substring(0,10);Call(Admin,"/api/users","POST",Data.Map("login",login,"password","Long-password-1","full_name","","role",role,"permissions",permissions.Length==0?null:permissions));return Ui.SignedIn(login,"Long-password-1");}
 /// <summary>
 /// An ISO date relative to today: Day(-1) is yesterday, Day(21) is three weeks ahead.
 /// </summary>
 public static string Day(int days){return DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");}
 /// <summary>
 /// Fails the test unless the call throws ApiError, and returns that error for status checks.
 /// </summary>
 public static ApiError Refused(Action call){return Assert.Throws<ApiError>(call);}
}

public class ShipsAndEquipmentTests {
 const string Expiry="Срок годности (снимите флажок, если не задан)";
 /// <summary>
 /// The paging label either ends in позиций, as in 1–100 из 150 позиций, or reads Ничего не
 /// найдено.
 /// </summary>
 static string PageLabel(MainForm main){return Ui.Controls(main).OfType<Label>().Select(l=>l.Text).First(t=>t.EndsWith("позиций")||t=="Ничего не найдено");}

 [Fact] public void ShipIsAddedChangedAndArchived(){
  string name="Буксир "+Guid.NewGuid().ToString("N").Substring(0,6);Dictionary<string,object> ship=null;
  new Ui().Then(Ui.Edit("Название",name,"Порт приписки","Мурманск"))
   .Then(f=>{Assert.Equal(name,Ui.Field(f,"Название").Text);Ui.Edit("Тип судна","Буксир")(f);})
   .Then(Ui.Edit("В архиве",true))
   .Then(f=>{Assert.DoesNotContain(Ui.Controls(f).OfType<Button>(),b=>b.Text=="Сохранить");Assert.True(((TextBox)Ui.Field(f,"Наименование")).ReadOnly);Ui.Click(f,"Закрыть");})
   .Main(async main=>{
    await Ui.Press(main,"+ Судно");await Ui.Ship(main,name);
    await Ui.Press(main,"Карточка судна");Assert.Equal("Буксир",Data.S(main.Ship,"ship_type"));Assert.Equal("Мурманск",Data.S(main.Ship,"home_port"));
    // The item is added before archiving, because an archived ship refuses new items with 409.
    Fleet.Item(Data.I(main.Ship,"id"),"Плот");await Ui.Press(main,"Обновить");
    await Ui.Press(main,"Карточка судна");
    // Once the ship is archived, its name gains · Архив, and adding or deleting items is disabled.
    Assert.Equal(name+" · Архив",Ui.Ships(main).Text);Assert.False(Ui.Button(main,"+ Позиция").Enabled);Assert.False(Ui.Button(main,"Удалить").Enabled);
    // Opening an item of the archived ship gives a card with no Сохранить button and read-only
    // fields.
    Ui.Choose(Ui.Grid(main),"Наименование","Плот");await Ui.Press(main,"Изменить…");ship=main.Ship;
   });
  Assert.True(Data.B(ship,"archived"));
 }

 [Fact] public void ItemIsAddedChangedAndDeleted(){
  var made=Fleet.NewShip("Пароход");int ship=Data.I(made,"id");
  new Ui().Then(Ui.Edit("Наименование","Жилет","Требуется",3,"В наличии",3,Expiry,DateTime.Today.AddDays(5)))
   .Then(Ui.Edit("В наличии",1)).Then(Ui.Yes)
   .Main(async main=>{
    await Ui.Ship(main,Data.S(made,"name"));var grid=Ui.Grid(main);
    // With full quantity and expiry five days out, the status counts the days left.
    await Ui.Press(main,"+ Позиция");Assert.Equal(new[]{"Осталось 5 дней"},Ui.Column(grid,"Статус"));
    // Dropping the actual quantity to 1 of 3 turns the status into a shortage.
    Ui.Choose(grid,"Наименование","Жилет");await Ui.Press(main,"Изменить…");Assert.Equal(new[]{"Недостача"},Ui.Column(grid,"Статус"));Assert.Equal("1",Ui.Column(grid,"Факт.").Single());
    Ui.Choose(grid,"Наименование","Жилет");await Ui.Press(main,"Удалить");Assert.Empty(Ui.Column(grid,"Статус"));Assert.Equal("Ничего не найдено",PageLabel(main));
   });
  Assert.Equal(0,Data.I(Fleet.Call(Fleet.Admin,"/api/equipment-page?ship_id="+ship),"total"));
 }

 [Fact] public void CatalogPresetFillsANewCardAndSavesOnlyOnConfirm(){
  var made=Fleet.NewShip("Катер");
  Action<Form> pick=f=>{var list=Ui.Controls(f).OfType<ListBox>().Single();list.SelectedItem=list.Items.Cast<Pick>().First(p=>Data.S(p.Value,"name")=="Огнетушитель порошковый");Ui.Click(f,"Выбрать");};
  // The preset fills the name and a required quantity of 8 but leaves the actual quantity at 0;
  // this first card is cancelled, so the first press adds nothing.
  new Ui().Then(pick).Then(f=>{Assert.Equal("Огнетушитель порошковый",Ui.Field(f,"Наименование").Text);Assert.Equal(8m,((NumericUpDown)Ui.Field(f,"Требуется")).Value);Assert.Equal(0m,((NumericUpDown)Ui.Field(f,"В наличии")).Value);Ui.Click(f,"Отмена");})
   .Then(pick).Then(Ui.Edit())
   .Main(async main=>{
    await Ui.Ship(main,Data.S(made,"name"));var grid=Ui.Grid(main);
    await Ui.Press(main,"Типовой перечень АСИ");Assert.Empty(Ui.Column(grid,"Наименование"));
    // The second card is confirmed unchanged, and the preset item lands in its catalogue group.
    await Ui.Press(main,"Типовой перечень АСИ");Assert.Equal(new[]{"Огнетушитель порошковый"},Ui.Column(grid,"Наименование"));Assert.Equal("Противопожарное имущество",Ui.Column(grid,"Группа").Single());
   });
 }

 [Fact] public void PagesSortSearchAndGroups(){
  var made=Fleet.NewShip("Сейнер");int ship=Data.I(made,"id");
  // Items 000–009 go to a custom group, and the other 140 go to the second built-in category.
  for(int i=0;i<150;i++)Fleet.Item(ship,"Позиция "+i.ToString("000"),"category",i<10?"Своя группа":MainForm.Categories[1]);
  new Ui().Main(async main=>{
   await Ui.Ship(main,Data.S(made,"name"));var grid=Ui.Grid(main);
   // The default order does not start at Позиция 000: the first row is 010, the first item outside
   // the custom group.
   Assert.Equal("1–100 из 150 позиций",PageLabel(main));Assert.Equal("Позиция 010",Ui.Column(grid,"Наименование")[0]);
   await Ui.Press(main,"Далее →");Assert.Equal("101–150 из 150 позиций",PageLabel(main));Assert.False(Ui.Button(main,"Далее →").Enabled);
   await Ui.Press(main,"← Назад");Assert.Equal("1–100 из 150 позиций",PageLabel(main));
   // Header clicks are raised through the protected OnColumnHeaderMouseClick by reflection; row
   // index -1 marks the header.
   var header=typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick",BindingFlags.NonPublic|BindingFlags.Instance);
   Func<Task> sortByName=async()=>{await Ui.Idle(main);header.Invoke(grid,new object[]{new DataGridViewCellMouseEventArgs(grid.Columns["Наименование"].Index,-1,0,0,new MouseEventArgs(MouseButtons.Left,1,0,0,0))});await Ui.Idle(main);};
   // The first click sorts by name ascending, and the second sorts descending.
   await sortByName();Assert.Equal("Позиция 000",Ui.Column(grid,"Наименование")[0]);
   await sortByName();Assert.Equal("Позиция 149",Ui.Column(grid,"Наименование")[0]);
   // Upper-case ПОЗИЦИЯ 14 matches items 140–149, so search ignores case; the 400 ms pause comes
   // before each check.
   var search=Ui.Controls(main).OfType<TextBox>().First();search.Text="ПОЗИЦИЯ 14";await Task.Delay(400);await Ui.Idle(main);
   Assert.Equal("1–10 из 10 позиций",PageLabel(main));
   search.Text="";await Task.Delay(400);await Ui.Idle(main);
   // The group list offers the custom group and also a built-in category that no item here uses.
   var groups=Ui.Controls(main).OfType<ComboBox>().First(c=>c.Items.Contains("Все группы"));Assert.Contains("Своя группа",groups.Items.Cast<string>());Assert.Contains(MainForm.Categories[6],groups.Items.Cast<string>());
   groups.SelectedItem="Своя группа";await Task.Delay(400);await Ui.Idle(main);Assert.Equal("1–10 из 10 позиций",PageLabel(main));
  });
 }

 [Fact] public void AnotherClientsChangeReloadsTheWindowOrWarnsAnOpenCard(){
  var made=Fleet.NewShip("Траулер");int ship=Data.I(made,"id");string warning=null;
  // While the card is open, another item is added through the API; a 200 ms timer copies the
  // card's Warning text as soon as it is non-empty, then closes the card.
  new Ui().Then(f=>{Fleet.Item(ship,"Второй");var timer=new System.Windows.Forms.Timer{Interval=200};timer.Tick+=delegate{if(((EditForm)f).Warning.Text!=""){warning=((EditForm)f).Warning.Text;timer.Dispose();f.Close();}};timer.Start();})
   .Main(async main=>{
    await Ui.Ship(main,Data.S(made,"name"));var grid=Ui.Grid(main);
    // Waits up to 50 × 100 ms for the item added by another client to reach the grid with no
    // refresh pressed.
    Fleet.Item(ship,"Первый");for(int i=0;i<50&&grid.Rows.Count==0;i++)await Task.Delay(100);
    Assert.Equal(new[]{"Первый"},Ui.Column(grid,"Наименование"));
    Ui.Choose(grid,"Наименование","Первый");await Ui.Press(main,"Изменить…");
   });
  Assert.StartsWith("Есть изменения на сервере",warning);
 }

 [Fact] public void ItemStateAndDaysFollowTheDueDate(){
  int ship=Fleet.Ship("Правила");
  var overdue=Fleet.Item(ship,"a","expiry_date",Fleet.Day(-1),"required_qty",2);
  // One of two present is a shortage, even with 100 days to expiry.
  var shortage=Fleet.Item(ship,"b","expiry_date",Fleet.Day(100),"required_qty",2,"actual_qty",1);
  // A last test dated 12 months back and then 21 days forward, with a 12-month interval, puts the
  // next test 21 days ahead, before the expiry at 200 days; 21 days is soon, while 31 days (item
  // d) is ok.
  var soon=Fleet.Item(ship,"c","expiry_date",Fleet.Day(200),"last_test_date",DateTime.Today.AddMonths(-12).AddDays(21).ToString("yyyy-MM-dd"),"test_interval_months",12);
  var ok=Fleet.Item(ship,"d","expiry_date",Fleet.Day(31));
  // A last test date with interval 0 and no expiry gives no due date: the state is unknown, with
  // null days and null next test.
  var unknown=Fleet.Item(ship,"e","last_test_date",Fleet.Day(-10));
  Assert.Equal(new[]{"overdue","shortage","soon","ok","unknown"},new[]{overdue,shortage,soon,ok,unknown}.Select(i=>Data.S(i,"state")));
  Assert.Equal(-1,Data.I(overdue,"days_remaining"));Assert.Equal(21,Data.I(soon,"days_remaining"));Assert.Equal(Fleet.Day(21),Data.S(soon,"next_test_date"));
  Assert.Null(Data.V(unknown,"days_remaining"));Assert.Null(Data.V(unknown,"next_test_date"));
  Assert.Equal(new[]{"Просрочено","Недостача","Остался 21 день","Остался 31 день","Срок не задан"},new[]{overdue,shortage,soon,ok,unknown}.Select(Data.Days));
  // Russian plural forms: день after 1, дня after 3, дней after 12 and 111.
  Assert.Equal(new[]{"Остался 1 день","Осталось 3 дня","Осталось 12 дней","Осталось 111 дней"},new[]{1,3,12,111}.Select(d=>Data.Days(Data.Map("state","ok","days_remaining",d))));
 }

 [Fact] public void PagesClampSortAndSearchOnTheServer(){
  int ship=Fleet.Ship("Страницы");
  // Item 0 has no expiry, and item i is due in 10 − i days, so Item 4 is due soonest; only Item 3
  // lies in Трюм Б.
  for(int i=0;i<5;i++)Fleet.Item(ship,"Item "+i,"location",i==3?"Трюм Б":"Рубка","expiry_date",i==0?null:Fleet.Day(10-i));
  var page=Fleet.Call(Fleet.Admin,"/api/equipment-page?ship_id="+ship+"&offset=40&limit=2&sort=name&descending=false&search=&category=");
  // Offset 40 is past the 5 items and comes back as 4, so the page of 2 holds only Item 4.
  Assert.Equal(4,Data.I(page,"offset"));Assert.Equal(5,Data.I(page,"total"));Assert.Equal(new[]{"Item 4"},Data.Rows(page["items"]).Select(i=>Data.S(i,"name")));
  Func<string,IEnumerable<string>> names=query=>Data.Rows(Fleet.Call(Fleet.Admin,"/api/equipment-page?ship_id="+ship+"&offset=0&limit=100&"+query)["items"]).Select(i=>Data.S(i,"name"));
  // Ascending by due date puts the soonest first and the undated Item 0 last; descending reverses
  // the whole order.
  Assert.Equal(new[]{"Item 4","Item 3","Item 2","Item 1","Item 0"},names("sort=due_date&descending=false"));
  Assert.Equal(new[]{"Item 0","Item 1","Item 2","Item 3","Item 4"},names("sort=due_date&descending=true"));
  // Lower-case трюм matches the location Трюм Б, so search covers location and ignores case.
  Assert.Equal(new[]{"Item 3"},names("sort=name&search="+Uri.EscapeDataString("трюм")));
 }

 [Fact] public void StaleVersionsAndArchivedShipsAreRefused(){
  int ship=Fleet.Ship("Версии");var item=Fleet.Item(ship,"Круг");
  // A write with the current version succeeds and moves the version on.
  Fleet.Call(Fleet.Admin,"/api/equipment/"+item["id"],"PUT",Data.Map("ship_id",ship,"name","Круг 2","category","x","unit","шт.","version",item["version"]));
  // Reusing the old version is a 409, for PUT and for DELETE alike.
  Assert.Equal(409,Fleet.Refused(()=>Fleet.Call(Fleet.Admin,"/api/equipment/"+item["id"],"PUT",Data.Map("ship_id",ship,"name","Круг 3","category","x","unit","шт.","version",item["version"]))).Status);
  Assert.Equal(409,Fleet.Refused(()=>Fleet.Call(Fleet.Admin,"/api/equipment/"+item["id"]+"?version="+item["version"],"DELETE")).Status);
  var stored=Fleet.List("/api/ships").First(s=>Data.I(s,"id")==ship);
  Fleet.Call(Fleet.Admin,"/api/ships/"+ship,"PUT",Data.Map("name",stored["name"],"archived",true,"version",stored["version"]));
  Assert.Equal(409,Fleet.Refused(()=>Fleet.Item(ship,"Жилет")).Status);
  Assert.Equal(400,Fleet.Refused(()=>Fleet.Item(Fleet.Ship("Минус"),"Жилет","actual_qty",-1)).Status);
 }
}
