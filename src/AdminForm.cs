/*
 * Runs an admin window with four tabs: employees, the action log, Excel import and integration
 * keys. Every button goes through Run, which shares the busy flag with a 4-second timer, so only
 * one server request runs at a time. The timer polls /api/changes, closes the window once the user
 * stops being an admin or gets a 401, and reloads only the visible tab when the server revision
 * changes. Excel import takes two steps: a preview returns a batch id, and only that id can be
 * committed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace BoatAppNative {
class AdminForm : Form {
 readonly MainForm main; readonly TabControl tabs=new TabControl{Dock=DockStyle.Fill}; readonly DataGridView usersGrid=UI.Grid(),auditGrid=UI.Grid(),keysGrid=UI.Grid();
 readonly TextBox source=new TextBox{Text="excel",Width=150},preview=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,WordWrap=false};
 /// <summary>
 /// Each load replaces these raw rows, and MainForm.Selected maps the grid selection back into
 /// them, so they must stay in step with the bound tables.
 /// </summary>
 List<Dictionary<string,object>> users=new List<Dictionary<string,object>>(),keys=new List<Dictionary<string,object>>();
 /// <summary>
 /// batch is the id from the last error-free preview; batchSource keeps the source text sent with
 /// that preview so the commit uses the same value.
 /// </summary>
 Button commit;string batch,batchSource;
 /// <summary>
 /// busy is shared by Run and the timer. auditOffset counts the audit rows now shown. revision
 /// starts empty, so the first poll that returns a revision reloads the current tab.
 /// </summary>
 bool busy;int auditOffset;readonly Timer timer=new Timer{Interval=4000};string revision="";
 readonly TextBox actor=new TextBox{Width=150},action=new TextBox{Width=170};
 public AdminForm(MainForm owner){
  main=owner;UI.Style(this);Text="Администрирование BoatApp";Width=1100;Height=760;
  var people=new TabPage("Сотрудники");var audit=new TabPage("Журнал действий");var exchange=new TabPage("Обмен и Excel");var integration=new TabPage("Ключи интеграции");
  tabs.TabPages.AddRange(new[]{people,audit,exchange,integration});Controls.Add(tabs);
  var userBar=UI.Bar();
  userBar.Controls.Add(UI.Button("+ Сотрудник",()=>Run(()=>Employee(null))));
  userBar.Controls.Add(UI.Button("Права и профиль",()=>Run(()=>Employee(MainForm.Selected(usersGrid,users)))));
  userBar.Controls.Add(UI.Button("Пароль",()=>Run(Password)));
  userBar.Controls.Add(UI.Button("Завершить сессии",()=>Run(RevokeSessions)));
  userBar.Controls.Add(UI.Button("Обновить",()=>Run(LoadUsers)));
  people.Controls.Add(usersGrid);people.Controls.Add(userBar);
  var auditBar=UI.Bar();auditBar.Controls.Add(new Label{Text="Сотрудник:",AutoSize=true});auditBar.Controls.Add(actor);auditBar.Controls.Add(new Label{Text="Действие:",AutoSize=true});auditBar.Controls.Add(action);auditBar.Controls.Add(UI.Button("Найти",()=>Run(()=>LoadAudit(false))));auditBar.Controls.Add(UI.Button("Ещё 100",()=>Run(()=>LoadAudit(true))));
  audit.Controls.Add(auditGrid);audit.Controls.Add(auditBar);
  var excelBar=UI.Bar();excelBar.Controls.Add(UI.Button("Скачать шаблон Excel",()=>Run(()=>Download("/api/import/template.xlsx","BoatApp-import.xlsx"))));
  excelBar.Controls.Add(new Label{Text="Источник:",AutoSize=true});excelBar.Controls.Add(source);excelBar.Controls.Add(UI.Button("Открыть и проверить .xlsx",()=>Run(PreviewExcel)));
  commit=UI.Button("Подтвердить загрузку",()=>Run(CommitExcel));commit.Enabled=false;excelBar.Controls.Add(commit);
  exchange.Controls.Add(preview);exchange.Controls.Add(excelBar);
  // Changing the source invalidates the checked batch, because the preview was validated against
  // the old source.
  source.TextChanged+=(s,e)=>{batch=null;commit.Enabled=false;preview.Clear();};
  var keyBar=UI.Bar();keyBar.Controls.Add(UI.Button("Создать ключ",()=>Run(CreateKey)));keyBar.Controls.Add(UI.Button("Отозвать ключ",()=>Run(RevokeKey)));keyBar.Controls.Add(UI.Button("Описание API",()=>Run(()=>Download("/static/integration-v1.md","BoatApp-API.md"))));
  integration.Controls.Add(keysGrid);integration.Controls.Add(keyBar);
  // The three loads run in one Run call, so busy covers all of them and the timer cannot start a
  // poll between them.
  Shown+=(s,e)=>Run(async()=>{await LoadUsers();await LoadKeys();await LoadAudit(false);});
  timer.Tick+=async(s,e)=>{
   // A poll is skipped while an action is running or a dialog opened with this form as owner is
   // still open.
   if(busy||OwnedForms.Length>0)return;
   busy=true;
   try{
    var changes=(Dictionary<string,object>)await main.Api.Call("/api/changes","GET");main.User=(Dictionary<string,object>)changes["user"];if(Data.S(main.User,"role")!="admin"){Close();return;}
    var next=Data.S(changes,"revision");
    if(next!=revision){
     // Only the visible tab is reloaded. The audit tab reloads only when at most 100 rows are
     // shown, so rows paged in with "Ещё 100" are not reset to the first page.
     if(tabs.SelectedIndex==0)await LoadUsers();
     else if(tabs.SelectedIndex==3)await LoadKeys();
     else if(tabs.SelectedIndex==1&&auditOffset<=100)await LoadAudit(false);
     // The revision is stored only after a reload succeeds, so a failed reload is retried on the
     // next tick.
     revision=next;
    }
   }catch(ApiError x){if(x.Status==401)Close();}catch{}
   finally{busy=false;}
  };timer.Start();FormClosed+=(s,e)=>{timer.Stop();timer.Dispose();};
 }
 /// <summary>
 /// A click made while another action is running is dropped, not queued. Exceptions from the action
 /// are shown through UI.Error.
 /// </summary>
 async void Run(Func<Task> f){if(busy)return;busy=true;try{await f();}catch(Exception x){UI.Error(this,x);}finally{busy=false;}}
 async Task LoadUsers(){users=Data.Rows(await main.Api.Call("/api/users","GET"));var t=new DataTable();t.Columns.Add("ID",typeof(int));t.Columns.Add("Логин");t.Columns.Add("Сотрудник");t.Columns.Add("Роль");t.Columns.Add("Доступ");t.Columns.Add("Сессии",typeof(int));foreach(var user in users)t.Rows.Add(Data.I(user,"id"),Data.S(user,"login"),Data.S(user,"full_name"),Data.S(user,"role"),Data.B(user,"active")?"Активен":"Заблокирован",Data.I(user,"sessions"));MainForm.Bind(usersGrid,t);}
 /// <summary>
 /// A null person opens the create form; otherwise the form edits that employee and sends a PUT.
 /// </summary>
 async Task Employee(Dictionary<string,object> person){
  var fields=new List<Field>();
  // Login and password are asked for only when creating an employee.
  if(person==null){fields.Add(new Field("login","Логин (латиница)"));fields.Add(new Field("password","Пароль — от 12 символов","password"));}
  fields.Add(new Field("full_name","ФИО"));fields.Add(new Field("role","Роль","choice",true,"viewer","inspector","admin"));fields.Add(new Field("custom","Индивидуальные права (иначе права роли)","bool"));
  var names=new[]{"ships.write","equipment.write","inspections.write","inspections.complete","reports.read"};
  string[] titles={"Изменять суда","Изменять имущество","Проводить осмотры","Завершать осмотры","Просматривать и печатать акты"};
  // The custom box starts checked when the person has a non-null permissions value.
  var values=person==null?Data.Map("role","viewer"):new Dictionary<string,object>(person);values["custom"]=Data.V(person,"permissions")!=null;
  // The checkboxes show the permissions returned in effective_permissions. When that list is
  // missing, as for a new employee, only reports.read starts checked.
  var effective=Data.V(person,"effective_permissions") as System.Collections.IEnumerable;
   List<string> effectiveRows;
   if (effective != null){
    effectiveRows = effective.Cast<object>().Select(Convert.ToString).ToList();
   } else {
    effectiveRows = new List<string>{"reports.read"};
   }
   for(int i=0;i<names.Length;i++){fields.Add(new Field(names[i],titles[i],"bool"));values[names[i]]=effectiveRows.Contains(names[i]);}
   if(person!=null)fields.Add(new Field("active","Доступ разрешён","bool"));
  // On submit, custom and the five checkbox keys are removed from the body. permissions becomes
  // the array of checked names only when custom is set and the role is not admin; otherwise it is
  // null. For example, inspector with custom checked plus inspections.write and reports.read sends
  // ["inspections.write","reports.read"]. For edits, the row's version is sent back.
  using(var form=new EditForm(person==null?"Новый сотрудник":"Права сотрудника",fields,values,async body=>{var custom=(bool)body["custom"];body.Remove("custom");var each=names.Where(n=>(bool)body[n]).ToArray();foreach(var n in names)body.Remove(n);body["permissions"]=custom&&Convert.ToString(body["role"])!="admin"?each:null;if(person!=null)body["version"]=person["version"];await main.Api.Call(person==null?"/api/users":"/api/users/"+person["id"],person==null?"POST":"PUT",body);} ))form.ShowDialog(this);
  // The list is reloaded whether the dialog was saved or cancelled.
  await LoadUsers();
 }
 async Task Password(){
  var p=MainForm.Selected(usersGrid,users);if(p==null)return;
  // A mismatch throws before any request is made. The selected row's version is sent with the new
  // password.
  using(var form=new EditForm("Пароль: "+Data.S(p,"login"),new[]{new Field("password","Новый пароль — от 12 символов","password"),new Field("repeat","Повторите пароль","password")},null,async body=>{if(!object.Equals(body["password"],body["repeat"]))throw new Exception("Пароли не совпадают");await main.Api.Call("/api/users/"+p["id"]+"/password","POST",Data.Map("password",body["password"],"version",p["version"]));}))form.ShowDialog(this);
  await LoadUsers();
 }
 async Task RevokeSessions(){
  var person=MainForm.Selected(usersGrid,users);
  if(person==null||!UI.Confirm(this,"Завершить все сессии сотрудника "+Data.S(person,"login")+"?"))return;
  await main.Api.Call("/api/users/"+person["id"]+"/revoke-sessions","POST");await LoadUsers();
 }
 async Task LoadAudit(bool more){
  // A new search starts at offset 0, and "more" continues from auditOffset. Both filters are
  // URL-escaped.
  int offset=more?auditOffset:0;var rows=Data.Rows(await main.Api.Call("/api/audit?offset="+offset+"&actor="+Uri.EscapeDataString(actor.Text)+"&action="+Uri.EscapeDataString(action.Text),"GET"));
  DataTable t;
  // In "more" mode the current table is copied and the new rows are appended to it, so earlier
  // pages stay visible.
  if(more&&auditGrid.DataSource!=null){
   t=((DataTable)auditGrid.DataSource).Copy();
  } else {
   t=new DataTable();t.Columns.Add("ID",typeof(int));t.Columns.Add("Дата");t.Columns.Add("Сотрудник");t.Columns.Add("Действие");t.Columns.Add("Подробности");
  }
  foreach(var row in rows){
   t.Rows.Add(Data.I(row,"id"),Data.S(row,"at"),Data.S(row,"actor"),Data.S(row,"action_label"),main.Api.Json.Serialize(row["details"]));
  }
  // If the first page returned 100 rows, auditOffset becomes 100, and the next "more" request asks
  // for offset 100.
  auditOffset=offset+rows.Count;MainForm.Bind(auditGrid,t);auditGrid.Columns["Подробности"].Width=500;
 }
 async Task Download(string url,string name){
  var dialog=new SaveFileDialog();dialog.FileName=name;dialog.OverwritePrompt=true;
  // The file is written only after the user confirms a path and the download succeeds.
  using(dialog){if(dialog.ShowDialog(this)!=DialogResult.OK)return;var bytes=await main.Api.Bytes(url,"GET");System.IO.File.WriteAllBytes(dialog.FileName,bytes);}
 }
 async Task PreviewExcel(){
  batch=null;commit.Enabled=false;
  var dialog=new OpenFileDialog{Filter="Excel (*.xlsx)|*.xlsx"};
  // 5242880 bytes is 5 × 1024 × 1024. The size is checked locally before the file is read and
  // uploaded.
  using(dialog){if(dialog.ShowDialog(this)!=DialogResult.OK)return;var info=new System.IO.FileInfo(dialog.FileName);if(info.Length>5242880)throw new Exception("Файл должен быть не больше 5 МБ");
  var src=source.Text.Trim();var result=(Dictionary<string,object>)await main.Api.Call("/api/import/excel/preview?source="+Uri.EscapeDataString(src),"POST",null,System.IO.File.ReadAllBytes(dialog.FileName));
  var text=new StringBuilder();var errors=Data.Rows(result["errors"]);
  foreach(var error in errors)text.AppendLine("ОШИБКА · "+Data.S(error,"entity")+" · строка "+Data.I(error,"row")+": "+Data.S(error,"message"));
  // Each row is listed with its action and external id. For every field whose value differs from
  // before, the old value is printed under it as "Было".
  foreach(var item in Data.Rows(result["rows"])){text.AppendLine("\r\n"+(Data.S(item,"action")=="create"?"СОЗДАТЬ":Data.S(item,"action")=="update"?"ОБНОВИТЬ":"БЕЗ ИЗМЕНЕНИЙ")+" · "+Data.S(item,"external_id"));var before=Data.V(item,"before") as Dictionary<string,object>;foreach(var p in (Dictionary<string,object>)item["data"]){text.AppendLine(p.Key+": "+Convert.ToString(p.Value));if(before!=null&&!object.Equals(Data.V(before,p.Key),p.Value))text.AppendLine("   Было: "+Convert.ToString(Data.V(before,p.Key)));}}
  // Commit is enabled only when there are no errors and the server returned a batch_id.
  preview.Text=text.ToString();if(errors.Count==0&&Data.V(result,"batch_id")!=null){batch=Data.S(result,"batch_id");batchSource=src;commit.Enabled=true;}}
 }
 async Task CommitExcel(){
  // The button is disabled while the commit request runs, so it cannot be sent twice.
  if(batch==null||!UI.Confirm(this,"Сохранить проверенный пакет в общую базу?"))return;commit.Enabled=false;
  // batch is cleared only after a successful commit.
  try{var result=(Dictionary<string,object>)await main.Api.Call("/api/import/excel/commit/"+batch+"?source="+Uri.EscapeDataString(batchSource),"POST");preview.Text="Загрузка завершена. Создано: "+Data.I(result,"created")+", обновлено: "+Data.I(result,"updated")+", без изменений: "+Data.I(result,"unchanged");batch=null;}
  finally{commit.Enabled=batch!=null;}
 }
 async Task LoadKeys(){keys=Data.Rows(await main.Api.Call("/api/integration/keys","GET"));var t=new DataTable();t.Columns.Add("ID",typeof(int));t.Columns.Add("Название");t.Columns.Add("Источник");t.Columns.Add("Доступ");t.Columns.Add("Состояние");foreach(var key in keys)t.Rows.Add(Data.I(key,"id"),Data.S(key,"name"),Data.S(key,"source"),Data.B(key,"can_write")?"Чтение и запись":"Чтение",Data.B(key,"active")?"Активен":"Отозван");MainForm.Bind(keysGrid,t);}
 async Task CreateKey(){
  string token=null;
  var fields=new[]{new Field("name","Название"),new Field("source","Источник, например onec"),new Field("can_write","Разрешить запись","bool"),new Field("days","Срок действия, дней (1–365)","number")};
  // The callback stores the token returned by the server. The days field starts at 365.
  using(var form=new EditForm("Новый ключ интеграции",fields,Data.Map("days",365),async body=>{var result=(Dictionary<string,object>)await main.Api.Call("/api/integration/keys","POST",body);token=Data.S(result,"token");} )){form.ShowDialog(this);}
  // The second dialog opens only if creation returned a token. It has no submit callback and just
  // shows the value.
  if(token!=null)using(var form=new EditForm("Сохраните ключ — показывается один раз",new[]{new Field("token","Ключ","memo")},Data.Map("token",token),null,true))form.ShowDialog(this);
  await LoadKeys();
 }
 /// <summary>
 /// The key list is reloaded after revoking, so the state column updates.
 /// </summary>
 async Task RevokeKey(){var key=MainForm.Selected(keysGrid,keys);if(key==null||!UI.Confirm(this,"Отозвать выбранный ключ?"))return;await main.Api.Call("/api/integration/keys/"+key["id"]+"/revoke","POST");await LoadKeys();}
}}
