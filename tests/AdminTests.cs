/*
 * Opens the administration window from the main form, acts on its grids and checks each outcome
 * against the server through Fleet, which acts as the signed-in administrator. NewLogin gives a
 * random login on each call, so runs against one server do not meet. User finds that employee
 * again by login to read fields the server computes, such as effective_permissions and version.
 * The last test checks the server's user and audit rules directly by HTTP status.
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

public class AdminTests {
 static string NewLogin(){return "e"+Guid.NewGuid().ToString("N").Substring(0,10);}
 static TabControl Tabs(Form admin){return Ui.Controls(admin).OfType<TabControl>().First();}
 static Dictionary<string,object> User(string login){return Fleet.List("/api/users").First(u=>Data.S(u,"login")==login);}

 [Fact] public void EmployeeIsCreatedChangedGivenAPasswordAndSignedOut(){
  string login=NewLogin();Api person=null;Form password=null;var ui=new Ui();
  ui.Then(ui.Flow(async admin=>{
    // Gives the named column of the row whose Логин is the new login, or an empty string while no
    // such row exists, because Convert.ToString turns a null value into an empty string; the wait
    // conditions below therefore stay false until the row appears.
    var users=Ui.Grid(admin);Func<string,string> cell=column=>Convert.ToString(users.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>Convert.ToString(r.Cells["Логин"].Value)==login)?.Cells[column].Value);
    Ui.Click(admin,"+ Сотрудник");await Ui.Until(()=>cell("Роль")=="inspector");Assert.Equal("Иванов И.И.",cell("Сотрудник"));
    Ui.Choose(users,"Логин",login);Ui.Click(admin,"Права и профиль");await Ui.Until(()=>cell("Роль")=="viewer");
    // Disposal of the captured password form marks that the corrected repeat was accepted.
    Ui.Choose(users,"Логин",login);Ui.Click(admin,"Пароль");await Ui.Until(()=>password!=null&&password.IsDisposed);
    person=Ui.SignedIn(login,"New-password-12");Ui.Click(admin,"Обновить");await Ui.Until(()=>cell("Сессии")=="1");
    Ui.Choose(users,"Логин",login);Ui.Click(admin,"Завершить сессии");await Ui.Until(()=>cell("Сессии")=="0");
   }))
   .Then(Ui.Edit("Логин (латиница)",login,"Пароль — от 12 символов","Start-password-1","ФИО","Иванов И.И.","Роль","inspector"))
   .Then(Ui.Edit("Роль","viewer","Индивидуальные права (иначе права роли)",true,"Изменять имущество",true,"Просматривать и печатать акты",false))
   .Then(f=>{password=f;Ui.Edit("Новый пароль — от 12 символов","New-password-12","Повторите пароль","New-password-21")(f);})
   .Then(box=>{Ui.Ok(box);Ui.After(()=>Ui.Edit("Повторите пароль","New-password-12")(password));})
   .Then(Ui.Yes)
   .Main(main=>Ui.Press(main,"Администрирование"));
  // The first repeat typed was New-password-21, so the mismatch message must come before the
  // retry.
  Assert.Contains("Пароли не совпадают",ui.Messages);
  // Own rights replace the viewer role's, and the server must list exactly these three, in this
  // order.
  Assert.Equal(new[]{"equipment.write","inspections.write","inspections.complete"},((object[])User(login)["effective_permissions"]).Cast<string>());
  Assert.Equal(401,Fleet.Refused(()=>Fleet.Call(person,"/api/me")).Status);
 }

 [Fact] public void AuditLogIsFilteredAndPaged(){
  var ship=Fleet.NewShip("Журнал");
  for(int i=0;i<101;i++)Fleet.Item(Data.I(ship,"id"),"Запись "+i);
  new Ui().Then(new Ui().Flow(async admin=>{
    Tabs(admin).SelectedIndex=1;var audit=Ui.Grid(admin,1);
    // Entries run newest first, so Запись 100, created last, heads the page of 100.
    await Ui.Until(()=>audit.Rows.Count==100);Assert.Equal("Имущество добавлено",Ui.Column(audit,"Действие")[0]);Assert.Contains("Запись 100",Ui.Column(audit,"Подробности")[0]);
    Ui.Controls(admin).OfType<TextBox>().ElementAt(3).Text="equipment.create";Ui.Click(admin,"Найти");await Ui.Until(()=>Ui.Column(audit,"Подробности")[0].Contains("Запись 100"));
    Assert.All(Ui.Column(audit,"Действие"),a=>Assert.Equal("Имущество добавлено",a));
    Ui.Click(admin,"Ещё 100");await Ui.Until(()=>audit.Rows.Count>100);
    // 101 items give one entry more than a page, so index 100, the 101st row, is expected to be
    // Запись 0.
    Assert.Contains("Запись 0",Ui.Column(audit,"Подробности")[100]);
   })).Main(main=>Ui.Press(main,"Администрирование"));
 }

 [Fact] public void WindowFollowsChangesAndClosesWhenItsUserIsNoLongerAdmin(){
  string login=NewLogin(),other=NewLogin();bool closedItself=false;
  Fleet.Call(Fleet.Admin,"/api/users","POST",Data.Map("login",login,"password","Long-password-1","full_name","","role","admin","permissions",null));
  var ui=new Ui();
  ui.Then(f=>{f.FormClosed+=delegate{closedItself=true;};Ui.After(()=>{
     Fleet.Call(Fleet.Admin,"/api/users","POST",Data.Map("login",other,"password","Long-password-1","full_name","","role","viewer","permissions",null));
     // The demotion waits until the other user appears in the grid, which proves the window
     // follows server changes; the timer disposes itself on that match, so the PUT runs once.
     var t=new Timer{Interval=200};t.Tick+=delegate{if(Ui.Column(Ui.Grid(f),"Логин").Contains(other)){t.Dispose();var me=User(login);
      // The version is read just before the PUT, because a stale one is refused with 409.
      Fleet.Call(Fleet.Admin,"/api/users/"+me["id"],"PUT",Data.Map("full_name","","role","viewer","permissions",null,"active",true,"version",me["version"]));}};t.Start();});})
   .Main(async main=>{await Ui.Press(main,"Администрирование");Assert.False(Ui.Button(main,"Администрирование").Visible);},login,"Long-password-1");
  Assert.True(closedItself);
 }

 [Fact] public void ViewerSeesNoAdministrationAndTheServerRefusesIt(){
  var viewer=Fleet.Person("viewer");
  string login=Data.S(Fleet.Call(viewer,"/api/me"),"login");
  new Ui().Main(async main=>Assert.False(Ui.Button(main,"Администрирование").Visible),login,"Long-password-1");
  foreach(var path in new[]{"/api/users","/api/audit","/api/integration/keys"})Assert.Equal(403,Fleet.Refused(()=>Fleet.Call(viewer,path)).Status);
 }

 [Fact] public void EmployeeRulesAreKept(){
  string login=NewLogin();Func<object,Dictionary<string,object>> create=body=>Fleet.Call(Fleet.Admin,"/api/users","POST",body);
  // short-11ch has eleven characters, one below the twelve the password field asks for, so the
  // server answers 400.
  Assert.Equal(400,Fleet.Refused(()=>create(Data.Map("login",login,"password","short-11ch","full_name","","role","viewer","permissions",null))).Status);
  var made=create(Data.Map("login",login,"password","Long-password-1","full_name","","role","inspector","permissions",new[]{"reports.read"}));
  Assert.Equal(new[]{"reports.read"},((object[])made["effective_permissions"]).Cast<string>());
  // The same login in upper case is a 409 conflict, so logins are compared without regard to case.
  Assert.Equal(409,Fleet.Refused(()=>create(Data.Map("login",login.ToUpperInvariant(),"password","Long-password-1","full_name","","role","viewer","permissions",null))).Status);
  var session=Ui.SignedIn(login,"Long-password-1");
  // Deactivating with the creation version must end the open session (401) and refuse a new
  // sign-in (403).
  Fleet.Call(Fleet.Admin,"/api/users/"+made["id"],"PUT",Data.Map("full_name","","role","inspector","permissions",null,"active",false,"version",made["version"]));
  Assert.Equal(401,Fleet.Refused(()=>Fleet.Call(session,"/api/me")).Status);
  Assert.Equal(403,Fleet.Refused(()=>Fleet.Call(new Api(Api.Server),"/api/login","POST",Data.Map("login",login,"password","Long-password-1"))).Status);
  var audit=Data.Rows(Fleet.Admin.Call("/api/audit?offset=0&actor=ADMIN&action=user.update").Result);
  Assert.NotEmpty(audit);Assert.All(audit,a=>Assert.Equal("user.update",Data.S(a,"action")));
  Func<int,List<int>> ids=offset=>Data.Rows(Fleet.Admin.Call("/api/audit?offset="+offset).Result).Select(a=>Data.I(a,"id")).ToList();
  // Ids fall from newest to oldest, and offset 1 skips one row, so the second id at offset 0 is
  // the first id at offset 1.
  var first=ids(0);Assert.True(first[0]>first[1]);Assert.Equal(first[1],ids(1)[0]);
 }
}
