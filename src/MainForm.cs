/*
 * Main window of a desktop client that shows one ship's equipment a page at a time from a server
 * API and manages that ship's inspection acts. Choosing a ship, typing a search, picking a group,
 * clicking a column header and the paging buttons all change the offset or the filter and then
 * call LoadItems, which fetches a 100-row page and rebuilds the grid through RenderItems and Bind.
 * Run passes user actions through the shared Busy flag and answers a 401 with a new login. Poll
 * runs on a 3-second timer and on activation, and reloads when the server revision changes, but
 * only while no action or Modal dialog is open. Rights sets button state from the user's
 * permissions and the selected ship's archived flag.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Collections.Specialized;using System.ComponentModel;using System.Data;using System.Drawing;using System.Drawing.Drawing2D;using System.Drawing.Printing;using System.Runtime.InteropServices;using System.IO;using System.Diagnostics;using System.Globalization;using System.Linq;using System.Net;using System.Net.Http;using System.Text;using System.Threading.Tasks;using System.Web.Script.Serialization;using System.Windows.Forms;

namespace BoatAppNative{
/// <summary>
/// Busy is set by Run, by a Poll reload and by the update download, and makes further actions
/// return at once. ActiveEditor is set only inside Modal.
/// </summary>
class MainForm:Form{public readonly Api Api;public Dictionary<string,object> User;public bool Busy;public Form ActiveEditor;
/// <summary>
/// Returns the data of the selected ship entry, or null while the combo box has no selection.
/// </summary>
public Dictionary<string,object> Ship{get{Pick c=shipBox.SelectedItem as Pick;return c!=null?c.Value:null;}}
readonly ComboBox shipBox=new ComboBox{Width=300,DropDownStyle=ComboBoxStyle.DropDownList},group=new ComboBox{Width=260,DropDownStyle=ComboBoxStyle.DropDownList};
readonly Font statusFont=new Font("Segoe UI",9,FontStyle.Bold);
readonly TextBox search=new TextBox{Width=270};readonly DataGridView grid=UI.Grid(),acts=UI.Grid();readonly Label status=new Label{AutoSize=true};
readonly TabControl tabs=new TabControl{Dock=DockStyle.Fill};readonly Timer filterTimer=new Timer{Interval=300};readonly Label pageLabel=new Label{AutoSize=true,Margin=new Padding(12,10,16,0)};
/// <summary>
/// offset is the zero-based index of the first row on the current page. total is the server's count
/// of matching rows. sortKey is a server sort field, not a column caption. actsLoaded says whether
/// the acts list belongs to the current ship.
/// </summary>
Button previous,next;int offset;int total;string sortKey="category";bool descending;bool actsLoaded;
/// <summary>
/// True only once User is loaded and its permissions collection holds this exact string. Each
/// element is compared after Convert.ToString.
/// </summary>
public bool Can(string permission){return User!=null&&Data.V(User,"permissions")!=null&&((IEnumerable)User["permissions"]).Cast<object>().Select(Convert.ToString).Contains(permission); }
/// <summary>
/// Also needs a selected ship that is not archived, so an archived ship stays read-only even for
/// users with the permission.
/// </summary>
public bool Write(string permission){return Can(permission)&&Ship!=null&&!Data.B(Ship,"archived"); }
readonly Timer timer=new Timer{Interval=3000};readonly List<Control> equipmentButtons=new List<Control>();
/// <summary>
/// updateTimer fires every 1,800,000 ms, which is 30 minutes.
/// </summary>
readonly Button updateApp,admin;readonly Timer updateTimer=new Timer{Interval=1800000};
AppRelease availableUpdate;bool checkingUpdate;
readonly Button addShip,editShip,addItem,editItem,deleteItem,catalog,inspection;List<Dictionary<string,object>> ships=new List<Dictionary<string,object>>();List<Dictionary<string,object>> items=new List<Dictionary<string,object>>(),inspections=new List<Dictionary<string,object>>();
/// <summary>
/// binding is true while code refills a combo box, so the selection-changed handlers skip that
/// change. revision is the server change marker seen at the last reload or login. selection counts
/// ship changes made by the user.
/// </summary>
bool binding;bool polling;string revision="";int selection;
/// <summary>
/// When loginOnShow is false, Shown skips the login dialog and reloads with whatever session Api
/// already holds.
/// </summary>
public MainForm(Api api,bool loginOnShow=true){Api=api;UI.Style(this);Text="BoatApp — имущество и проверки";Width=1420;Height=900;MinimumSize=new Size(920,560);
UI.Combo(shipBox);UI.Combo(group);search.Font=shipBox.Font=group.Font=new Font("Segoe UI",10);tabs.Font=new Font("Segoe UI",10);
tabs.ItemSize=new Size(160,42);tabs.SizeMode=TabSizeMode.Fixed;tabs.DrawMode=TabDrawMode.OwnerDrawFixed;
// Owner-drawn tabs: white background. The selected tab gets teal text and a 3-pixel teal
// underline, and the others get navy text.
tabs.DrawItem+=(s,e)=>{Rectangle r=e.Bounds;bool sel=e.Index==tabs.SelectedIndex;using(SolidBrush b=new SolidBrush(Color.White))e.Graphics.FillRectangle(b,r);TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,tabs.Font,r,sel?UI.Teal:UI.Navy,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);if(sel)using(SolidBrush b=new SolidBrush(UI.Teal))e.Graphics.FillRectangle(b,r.Left,r.Bottom-3,r.Width,3);};
Panel head=new Panel{Dock=DockStyle.Top,Height=76,BackColor=UI.Navy,Padding=new Padding(20,12,20,12)};
Panel brand=new Panel{Dock=DockStyle.Left,Width=380};brand.Controls.Add(new PictureBox{Image=UI.Logo,SizeMode=PictureBoxSizeMode.Zoom,Left=0,Top=4,Width=40,Height=40});brand.Controls.Add(new Label{Text="BOATAPP",ForeColor=Color.White,Font=new Font("Segoe UI",18,FontStyle.Bold),AutoSize=true,Left=54,Top=0});brand.Controls.Add(new Label{Text="Имущество судов и осмотры",ForeColor=Color.FromArgb(170,201,215),Font=new Font("Segoe UI",9),AutoSize=true,Left=56,Top=32});head.Controls.Add(brand);
// Logout calls the server first and only then clears the token and reopens login. The admin button
// reloads after its dialog closes, so changes made there show up in the lists.
FlowLayoutPanel actionBar=new FlowLayoutPanel{Dock=DockStyle.Right,Width=540,WrapContents=false,Padding=new Padding(0,6,0,0)};head.Controls.Add(actionBar);updateApp=UI.Button("Обновления",()=>UpdateApplication());updateApp.BackColor=UI.Navy;updateApp.ForeColor=Color.White;actionBar.Controls.Add(updateApp);admin=UI.Button("Администрирование",()=>Run(async()=>{using(var f=new AdminForm(this))Modal(f);await Reload();}));admin.ForeColor=Color.White;admin.BackColor=UI.Navy;actionBar.Controls.Add(admin);Button logout=UI.Button("Выйти",()=>Run(async()=>{await Api.Call("/api/logout","POST");Api.Token=null;await Login();}));logout.ForeColor=Color.White;logout.BackColor=UI.Navy;actionBar.Controls.Add(logout);
// Ignored while Reload is refilling the list. A real ship change returns to the first page and
// marks the acts stale. Acts are fetched now only if their tab is open, and otherwise when the tab
// is next selected.
FlowLayoutPanel shipBar=UI.Bar();shipBar.Controls.Add(new Label{Text="Судно:",AutoSize=true,Margin=new Padding(4,10,6,0)});shipBox.SelectedIndexChanged+=(s,e)=>{if(!binding){selection++;offset=0;actsLoaded=false;Run(async()=>{await LoadItems();if(tabs.SelectedIndex==1)await LoadActs();Rights();});}};shipBar.Controls.Add(shipBox);
addShip=UI.Button("+ Судно",()=>Run(()=>EditShip(null)));editShip=UI.Button("Карточка судна",()=>Run(()=>EditShip(Ship)));shipBar.Controls.Add(addShip);shipBar.Controls.Add(editShip);
inspection=UI.Button("Осмотр (акт)…",()=>Run(NewInspection));shipBar.Controls.Add(inspection);
shipBar.Controls.Add(UI.Button("Обновить",()=>Run(Reload)));

TabPage equipmentTab=new TabPage("Имущество"){BackColor=Color.White,Padding=new Padding(12,0,12,0)};TabPage actsTab=new TabPage("Акты / Печать"){BackColor=Color.White,Padding=new Padding(12,0,12,0)};tabs.TabPages.AddRange(new TabPage[]{equipmentTab,actsTab});
FlowLayoutPanel equipmentBar=UI.Bar();addItem=UI.Button("+ Позиция",()=>Run(()=>EditItem(null,null)));editItem=UI.Button("Изменить…",()=>Run(()=>EditItem(Selected(grid,items),null)));deleteItem=UI.Button("Удалить",()=>Run(DeleteItem));catalog=UI.Button("Типовой перечень АСИ",()=>Run(Catalog));
equipmentBar.Controls.AddRange(new Control[]{addItem,editItem,deleteItem,catalog});
Panel top=UI.Bar();top.Controls.Add(new Label{Text="Поиск:",AutoSize=true,Margin=new Padding(4,8,4,0)});top.Controls.Add(search);top.Controls.Add(group);group.Items.Add("Все группы");group.SelectedIndex=0;
addItem.BackColor=UI.Teal;addItem.ForeColor=Color.White;
// Debounce: each keystroke or group change restarts the 300 ms timer, so one request follows a
// burst of edits. A tick that comes while Busy is true leaves the timer running, so it tries again
// on the next tick.
filterTimer.Tick+=(s,e)=>{if(Busy)return;filterTimer.Stop();offset=0;Run(LoadItems);};search.TextChanged+=(s,e)=>QueueFilter();group.SelectedIndexChanged+=(s,e)=>QueueFilter();
tabs.SelectedIndexChanged+=(s,e)=>{if(tabs.SelectedIndex==1&&!actsLoaded)Run(LoadActs);};
// A page step of 100 matches limit=100 in LoadItems, and Previous never goes below 0. The controls
// of the temporary top panel are moved into equipmentBar, and the panel is disposed on the next
// line.
FlowLayoutPanel pagingBar=UI.Bar();pagingBar.Dock=DockStyle.Bottom;previous=UI.Button("← Назад",()=>Run(async()=>{offset=Math.Max(0,offset-100);await LoadItems();}));next=UI.Button("Далее →",()=>Run(async()=>{offset+=100;await LoadItems();}));pagingBar.Controls.AddRange(new Control[]{pageLabel,previous,next});equipmentTab.Controls.Add(pagingBar);foreach(Control c in top.Controls.Cast<Control>().ToArray())equipmentBar.Controls.Add(c);
// Bringing the grid to the front makes it dock last, so it fills the space the two bars leave.
top.Dispose();equipmentTab.Controls.Add(grid);equipmentTab.Controls.Add(equipmentBar);grid.BringToFront();
// Clicking the sorted column again flips the direction, and a new column starts ascending.
// Example: with sortKey "name" ascending, a click on Наименование gives descending true. A click
// on Группа then gives "category" ascending. Either way the view returns to page one.
grid.ColumnHeaderMouseClick+=(s,e)=>{if(Busy||e.ColumnIndex<0)return;string key=SortKey(grid.Columns[e.ColumnIndex].Name);descending=sortKey==key&&!descending;sortKey=key;offset=0;Run(LoadItems);};
grid.CellPainting+=PaintStatus;grid.CellDoubleClick+=(s,e)=>{if(e.RowIndex>=0)Run(()=>EditItem(Selected(grid,items),null));};
FlowLayoutPanel actsBar=UI.Bar();actsBar.Controls.Add(UI.Button("Открыть акт",()=>Run(OpenInspection)));actsBar.Controls.Add(UI.Button("Печать / PDF",()=>Run(PrintInspection)));actsTab.Controls.Add(acts);actsTab.Controls.Add(actsBar);
acts.CellDoubleClick+=(s,e)=>{if(e.RowIndex>=0)Run(OpenInspection);};
StatusStrip stat=new StatusStrip();ToolStripControlHost host=new ToolStripControlHost(status);stat.Items.Add(host);
// The tabs are added first so that they dock last and fill the area between the header, the ship
// bar and the status strip.
Controls.Add(tabs);Controls.Add(shipBar);Controls.Add(head);Controls.Add(stat);
updateTimer.Tick+=(s,e)=>CheckUpdate(false);updateTimer.Start();
timer.Tick+=async(s,e)=>await Poll();
// Activating the window polls at once unless a poll is already running.
Activated+=async(s,e)=>{if(!polling)await Poll();};Shown+=(s,e)=>{if(loginOnShow){Run(Login);return;}
Run(async()=>{await Reload();timer.Start();});};
FormClosed+=delegate{timer.Stop();timer.Dispose();filterTimer.Stop();filterTimer.Dispose();statusFont.Dispose();updateTimer.Stop();updateTimer.Dispose();};
}
/// <summary>
/// Fixed equipment groups. LoadItems puts them before any server categories in the group filter,
/// and a new item defaults to the first one.
/// </summary>
public static readonly string[] Categories={"Средства индивидуального спасения","Коллективные средства спасения","Противопожарное имущество","Аварийное имущество","Средства связи и сигнализации","Пиротехнические средства","Медицинское имущество"};
/// <summary>
/// An action that arrives while Busy is set is dropped, not queued. On a 401 the token is cleared
/// and Login runs after the finally block. By then Busy is false again, because a nested Run would
/// otherwise return without doing anything.
/// </summary>
public async void Run(Func<Task> action){if(Busy)return;bool relogin=false;Busy=true;try{await action();}catch(ApiError e){if(e.Status==401){Api.Token=null;relogin=true;}else UI.Error(this,e);}catch(Exception e){UI.Error(this,e);}finally{Busy=false;}
if(relogin)Run(Login);}
/// <summary>
/// Holds the open dialog in ActiveEditor for as long as it is shown, so Poll and UpdateApplication
/// can see that an editor is open.
/// </summary>
public DialogResult Modal(Form form){ActiveEditor=form;try{return form.ShowDialog(this);}finally{ActiveEditor=null;}}
/// <summary>
/// Polling stops while the dialog is open, and cancelling the login closes the main window. The
/// revision is read before the first Reload, so the next Poll reloads only if something changes
/// after login.
/// </summary>
async Task Login(){timer.Stop();using(LoginForm dialog=new LoginForm(Api)){if(Modal(dialog)!=DialogResult.OK){Close();return;}}User=(Dictionary<string,object>)await Api.Call("/api/me");revision=Data.S((Dictionary<string,object>)await Api.Call("/api/changes"),"revision");await Reload();timer.Start();CheckUpdate(false);}

/// <summary>
/// The guard stops checks from overlapping. A manual check reports "up to date" and shows errors. A
/// timed check keeps errors silent and only updates the button text and color.
/// </summary>
async void CheckUpdate(bool manual){if(checkingUpdate||IsDisposed)return;checkingUpdate=true;
try{availableUpdate=await Updates.Check();if(IsDisposed)return;updateApp.Text=availableUpdate==null?"Обновления":"Обновить до "+availableUpdate.Version.ToString(3);
updateApp.BackColor=availableUpdate==null?UI.Navy:UI.Teal;
if(manual&&availableUpdate==null)MessageBox.Show(this,"Установлена актуальная версия "+Updates.Current.ToString(3),"BoatApp");}
catch(Exception e){if(manual&&!IsDisposed)UI.Error(this,e);}finally{checkingUpdate=false;}}

/// <summary>
/// With no known update, a click runs a manual check instead. Otherwise it downloads the update,
/// starts the installer and closes the window. It refuses to run while an action or dialog is open.
/// </summary>
async void UpdateApplication(){if(checkingUpdate)return;
if(availableUpdate==null){CheckUpdate(true);return;}
if(Busy||ActiveEditor!=null){MessageBox.Show(this,"Завершите текущую операцию и закройте карточку перед обновлением.","BoatApp");return;}
Busy=true;updateApp.Enabled=false;try{updateApp.Text="Скачивание…";string path=await Updates.Download(availableUpdate);if(IsDisposed)return;Updates.Install(path);Close();}
catch(Exception e){if(!IsDisposed){UI.Error(this,e);updateApp.Text="Повторить обновление";}}finally{Busy=false;if(!IsDisposed)updateApp.Enabled=true;}}

/// <summary>
/// Edit stays enabled whenever a ship is selected, even without write rights, because EditForm then
/// opens read-only. Add, delete and catalog need Write, and inspections need inspections.write.
/// </summary>
void Rights(){admin.Visible=Data.S(User,"role")=="admin";addShip.Visible=Can("ships.write");editShip.Enabled=Ship!=null;addItem.Enabled=Write("equipment.write");editItem.Enabled=Ship!=null;deleteItem.Enabled=catalog.Enabled=Write("equipment.write");inspection.Enabled=Write("inspections.write");}

/// <summary>
/// Keeps the previously selected ship by id and falls back to the first ship. With no ships, id is
/// 0 and nothing is selected. binding suppresses the ship-change handler, so this refill does not
/// load items twice. offset is not reset, so the current page is kept.
/// </summary>
public async Task Reload(){shipBox.Enabled=false;try{int wanted=Data.I(Ship,"id");List<Dictionary<string,object>> all=Data.Rows(await Api.Call("/api/ships"));Dictionary<string,object> first=all.Find(s=>Data.I(s,"id")==wanted)??all.FirstOrDefault();int id=Data.I(first,"id");
ships=all;binding=true;shipBox.Items.Clear();
foreach(Dictionary<string,object> s in ships)shipBox.Items.Add(new Pick{Id=Data.I(s,"id"),Value=s,Text=Data.S(s,"name")+(Data.B(s,"archived")?" · Архив":"")});
shipBox.SelectedItem=shipBox.Items.Cast<Pick>().FirstOrDefault(p=>p.Id==id);binding=false;
actsLoaded=false;await LoadItems();if(tabs.SelectedIndex==1)await LoadActs();Rights();}finally{shipBox.Enabled=true;}}

/// <summary>
/// Skipped while LoadItems is rebuilding the group list.
/// </summary>
void QueueFilter(){if(binding)return;filterTimer.Stop();filterTimer.Start();}
/// <summary>
/// Reads the group before the request, because the group list is rebuilt from the response.
/// </summary>
async Task LoadItems(){var watch=Stopwatch.StartNew();int shipId=Data.I(Ship,"id");string wantedGroup=Convert.ToString(group.SelectedItem);
// With no ship selected, the grid is emptied and paging is turned off, with no request sent.
if(shipId==0){items.Clear();total=0;RenderItems();previous.Enabled=next.Enabled=false;pageLabel.Text="Ничего не найдено";return;}
status.Text="Загрузка…";shipBox.Enabled=false;
// The all-groups entry is sent as an empty category, which means no group filter. The search text
// and category are URL-escaped.
try{var payload=(Dictionary<string,object>)await Api.Call("/api/equipment-page?ship_id="+shipId+"&offset="+offset+"&limit=100&sort="+sortKey+"&descending="+descending.ToString().ToLowerInvariant()+"&search="+Uri.EscapeDataString(search.Text)+"&category="+Uri.EscapeDataString(wantedGroup=="Все группы"?"":wantedGroup));
// offset is replaced with the offset the server returns, so the label and buttons follow the page
// the server actually sent.
items=Data.Rows(payload["items"]);total=Data.I(payload,"total");offset=Data.I(payload,"offset");binding=true;
// Fixed categories come first, then the server's categories, and Distinct drops repeats. The
// earlier choice is restored, or the all-groups entry if that group is gone. binding keeps this
// refill from queuing another filter.
group.BeginUpdate();try{group.Items.Clear();group.Items.Add("Все группы");group.Items.AddRange(Categories.Concat(((IEnumerable)payload["categories"]).Cast<object>().Select(Convert.ToString)).Distinct().ToArray());group.SelectedItem=wantedGroup;if(group.SelectedIndex<0)group.SelectedIndex=0;}finally{group.EndUpdate();binding=false;}
// Example: offset 100, 37 rows and total 137 give "101–137 из 137", and Next is disabled because
// 137 is not less than 137.
RenderItems();previous.Enabled=offset>0;next.Enabled=offset+items.Count<total;pageLabel.Text=total==0?"Ничего не найдено":(offset+1)+"–"+(offset+items.Count)+" из "+total+" позиций";status.Text="Данные обновлены · "+watch.ElapsedMilliseconds+" мс · "+Data.S(User,"login");}
finally{shipBox.Enabled=true;}}
/// <summary>
/// Ship id 0 gives an empty list without calling the server.
/// </summary>
async Task LoadActs(){int id=Data.I(Ship,"id");inspections=id==0?new List<Dictionary<string,object>>():Data.Rows(await Api.Call("/api/inspections?ship_id="+id));RenderActs();actsLoaded=true;}

/// <summary>
/// Maps a grid column caption to the server sort field. Дней sorts by due_date, and unknown
/// captions fall back to category.
/// </summary>
static string SortKey(string column){switch(column){case "Статус":return "state";case "Дней":return "due_date";case "Наименование":return "name";case "Группа":return "category";case "Место хранения":return "location";case "Треб.":return "required_qty";case "Факт.":return "actual_qty";case "Ед.":return "unit";case "Срок годности":return "expiry_date";case "Посл. освид.":return "last_test_date";case "След. освид.":return "next_test_date";case "Примечания":return "notes";default:return "category";}}
/// <summary>
/// Paints only the Статус column, as a colored block inset 8 pixels from the cell edges. Any
/// unrecognized state gets light gray.
/// </summary>
void PaintStatus(object sender,DataGridViewCellPaintingEventArgs e){if(e.RowIndex<0||e.ColumnIndex<0||grid.Columns[e.ColumnIndex].Name!="Статус")return;
// State colors: overdue red, soon amber, ok green, shortage purple.
Dictionary<string,object> row=RowItem(e.RowIndex);string state=Data.S(row,"state");Color fill=state=="overdue"?Color.FromArgb(220,38,38):state=="soon"?Color.FromArgb(255,184,0):state=="ok"?Color.FromArgb(20,132,69):state=="shortage"?Color.FromArgb(126,63,164):Color.FromArgb(229,235,241);
// Amber and unknown states get navy text so it stays readable, and the others get white. Setting
// Handled stops the default painting.
e.PaintBackground(e.ClipBounds,true);Rectangle pill=new Rectangle(e.CellBounds.X+8,e.CellBounds.Y+8,e.CellBounds.Width-16,e.CellBounds.Height-16);using(SolidBrush brush=new SolidBrush(fill))e.Graphics.FillRectangle(brush,pill);TextRenderer.DrawText(e.Graphics,Convert.ToString(e.FormattedValue),statusFont,pill,state=="soon"||state=="unknown"?UI.Navy:Color.White,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);e.Handled=true;}
/// <summary>
/// Finds the item by the hidden ID cell and not by row index, because the grid's row order need not
/// match the items list.
/// </summary>
Dictionary<string,object> RowItem(int row){int id=Convert.ToInt32(grid.Rows[row].Cells["ID"].Value);return items.Find(i=>Data.I(i,"id")==id);}
/// <summary>
/// Skips the poll while another poll is running, when there is no token, while the window is
/// minimized, or after it is disposed.
/// </summary>
async Task Poll(){if(polling||string.IsNullOrEmpty(Api.Token)||WindowState==FormWindowState.Minimized||IsDisposed)return;polling=true;
// User is replaced on every poll, so permission changes apply the next time Rights runs.
try{Dictionary<string,object> changes=(Dictionary<string,object>)await Api.Call("/api/changes");string next=Data.S(changes,"revision");User=(Dictionary<string,object>)changes["user"];
// When reloading is deferred, revision is left unchanged, so the first poll after the editor
// closes still sees the difference and reloads.
if(next!=revision){if(Busy||ActiveEditor!=null){status.Text="Есть изменения. Открытая форма сохранена.";if(ActiveEditor is EditForm e)e.Warning.Text="Есть изменения на сервере. При конфликте закройте карточку и откройте заново.";return;}
// revision moves forward only after Reload succeeds. A failed reload is therefore retried on the
// next tick.
Busy=true;try{await Reload();revision=next;}finally{Busy=false;}}}
catch(ApiError e){status.Text=e.Status==401?"Сессия завершена — войдите заново":"Нет связи — повторяем";if(e.Status==401&&!Busy&&ActiveEditor==null){Api.Token=null;Run(Login);}}
catch{status.Text="Нет связи — повторяем";}finally{polling=false;}}

/// <summary>
/// Missing or unparseable dates become DBNull, so the typed DateTime column shows an empty cell.
/// </summary>
static object DateValue(Dictionary<string,object> d,string key){DateTime t;return DateTime.TryParse(Data.S(d,key),out t)?(object)t:DBNull.Value;}
/// <summary>
/// Matches the current row's ID against the list. Returns null when there is no current row.
/// </summary>
public static Dictionary<string,object> Selected(DataGridView view,List<Dictionary<string,object>> rows){return view.CurrentRow==null?null:rows.Find(r=>Data.I(r,"id")==Convert.ToInt32(view.CurrentRow.Cells["ID"].Value));}
/// <summary>
/// Replaces the grid's data source but keeps the current row's ID, the DataView sort and the scroll
/// position.
/// </summary>
public static void Bind(DataGridView view,DataTable table){int id=0;int scroll=0;string sort="";
if(view.CurrentRow!=null&&view.Columns.Contains("ID"))id=Convert.ToInt32(view.CurrentRow.Cells["ID"].Value);
if(view.DataSource is DataTable&&((DataTable)view.DataSource).DefaultView.Sort!="")sort=((DataTable)view.DataSource).DefaultView.Sort;
if(view.FirstDisplayedScrollingRowIndex>=0)scroll=view.FirstDisplayedScrollingRowIndex;
view.DataSource=table;
// Reapplies the earlier sort. An exception, for example when the column no longer exists, is
// ignored.
if(sort!="")try{table.DefaultView.Sort=sort;}catch{}
if(view.Columns.Contains("ID"))view.Columns["ID"].Visible=false;
foreach(DataGridViewColumn c in view.Columns){c.SortMode=DataGridViewColumnSortMode.Automatic;c.Width=c.Name=="Наименование"?240:c.Name=="Примечания"?270:c.Name=="Группа"?250:125;if(c.ValueType==typeof(DateTime))c.DefaultCellStyle.Format="dd.MM.yyyy";}
// Reselects the row with the same ID. CurrentCell is set to the first visible cell because the ID
// column is hidden, and WinForms refuses an invisible cell as the current cell.
foreach(DataGridViewRow row in view.Rows)if(Convert.ToInt32(row.Cells["ID"].Value)==id){row.Selected=true;view.CurrentCell=row.Cells.Cast<DataGridViewCell>().First(c=>c.Visible);break;}
// Clamps the saved scroll position to the new row count.
if(view.Rows.Count>0)view.FirstDisplayedScrollingRowIndex=Math.Min(scroll,view.Rows.Count-1);}
/// <summary>
/// Each row keeps its ID in a hidden column for Selected and RowItem. Дней holds days_remaining, or
/// DBNull when the item has none.
/// </summary>
void RenderItems(){var tab=new DataTable();tab.Columns.Add("ID",typeof(int));tab.Columns.Add("Статус");tab.Columns.Add("Дней",typeof(int));tab.Columns.Add("Группа");tab.Columns.Add("Наименование");tab.Columns.Add("Место хранения");tab.Columns.Add("Треб.",typeof(int));tab.Columns.Add("Факт.",typeof(int));tab.Columns.Add("Ед.");tab.Columns.Add("Срок годности",typeof(DateTime));tab.Columns.Add("Посл. освид.",typeof(DateTime));tab.Columns.Add("След. освид.",typeof(DateTime));tab.Columns.Add("Примечания");foreach(var d in items)tab.Rows.Add(Data.I(d,"id"),Data.Days(d),Data.V(d,"days_remaining")??DBNull.Value,Data.S(d,"category"),Data.S(d,"name"),Data.S(d,"location"),Data.I(d,"required_qty"),Data.I(d,"actual_qty"),Data.S(d,"unit"),DateValue(d,"expiry_date"),DateValue(d,"last_test_date"),DateValue(d,"next_test_date"),Data.S(d,"notes"));Bind(grid,tab);
// Дней stays in the table but is hidden. The display order puts the name before the group.
grid.Columns["Статус"].Width=155;grid.Columns["Треб."].Width=65;grid.Columns["Факт."].Width=65;grid.Columns["Ед."].Width=60;grid.Columns["Дней"].Width=65;grid.Columns["Дней"].Visible=false;grid.Columns["Наименование"].DisplayIndex=2;grid.Columns["Группа"].DisplayIndex=3;
grid.Columns["Наименование"].Width=270;grid.Columns["Группа"].Width=240;grid.Columns["Примечания"].MinimumWidth=270;grid.Columns["Примечания"].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;
// Programmatic mode replaces the Automatic mode Bind set, so a header click does not sort the page
// locally. The server sorts through ColumnHeaderMouseClick, and the glyph marks the active key.
foreach(DataGridViewColumn c in grid.Columns){c.SortMode=DataGridViewColumnSortMode.Programmatic;if(SortKey(c.Name)==sortKey)c.HeaderCell.SortGlyphDirection=descending?SortOrder.Descending:SortOrder.Ascending;}}
/// <summary>
/// Any status other than "draft" is shown as completed.
/// </summary>
void RenderActs(){var tab=new DataTable();tab.Columns.Add("ID",typeof(int));tab.Columns.Add("Номер");tab.Columns.Add("Дата",typeof(DateTime));tab.Columns.Add("Инспектор");tab.Columns.Add("Состояние");foreach(var d in inspections)tab.Rows.Add(Data.I(d,"id"),Data.S(d,"number"),DateValue(d,"date"),Data.S(d,"inspector"),Data.S(d,"status")=="draft"?"Черновик":"Завершён");Bind(acts,tab);}

/// <summary>
/// Creating a ship needs ships.write, while an existing ship opens read-only without it. The ship's
/// version goes with a PUT for the server's conflict check, and the archive flag is offered only
/// for existing ships. The lists reload however the dialog closes.
/// </summary>
async Task EditShip(Dictionary<string,object> ship){if(ship==null&&!Can("ships.write"))return;List<Field> fields=new List<Field>{new Field("name","Название","text",true),new Field("ship_type","Тип судна"),new Field("call_sign","Позывной / идентификатор"),new Field("home_port","Порт приписки"),new Field("notes","Примечания","memo")};if(ship!=null)fields.Add(new Field("archived","В архиве","bool"));using(EditForm f=new EditForm(ship==null?"Новое судно":"Карточка судна",fields,ship,async body=>{if(ship!=null)body["version"]=ship["version"];await Api.Call(ship==null?"/api/ships":"/api/ships/"+ship["id"],ship==null?"POST":"PUT",body);},!Can("ships.write")))Modal(f);await Reload();}
/// <summary>
/// A blank new item needs write rights. Editing or a preset goes ahead, and the dialog decides
/// whether it is read-only.
/// </summary>
async Task EditItem(Dictionary<string,object> item,Dictionary<string,object> preset){if(Ship==null||item==null&&preset==null&&!Write("equipment.write"))return;
// Defaults for a blank item: unit "шт.", the first category, zero quantities and a 12-month test
// interval.
Dictionary<string,object> d=item??preset??Data.Map("unit","шт.","category",Categories[0],"required_qty",0,"actual_qty",0,"test_interval_months",12);int shipId=Data.I(Ship,"id");
Field[] fields={new Field("name","Наименование","text",true),new Field("category","Категория","text",true,Categories),new Field("location","Место хранения"),new Field("unit","Единица измерения","text",true),new Field("required_qty","Требуется","number"),new Field("actual_qty","В наличии","number"),new Field("expiry_date","Срок годности (снимите флажок, если не задан)","date"),new Field("last_test_date","Последнее освидетельствование","date"),new Field("test_interval_months","Интервал, месяцев; 0 — не требуется","number"),new Field("notes","Примечания","memo")};
// The ship id is captured before the dialog opens, so saving targets the ship shown when it was
// opened. An update also sends the item's version.
using(EditForm f=new EditForm(item==null?"Добавить имущество":"Изменить имущество",fields,d,async body=>{body["ship_id"]=shipId;if(item!=null)body["version"]=item["version"];await Api.Call(item==null?"/api/equipment":"/api/equipment/"+item["id"],item==null?"POST":"PUT",body);},!Write("equipment.write")))Modal(f);await Reload();}
/// <summary>
/// The version travels in the query string so the server can reject a delete of a changed item.
/// </summary>
async Task DeleteItem(){Dictionary<string,object> item=Selected(grid,items);if(item==null||!Write("equipment.write"))return;if(!UI.Confirm(this,"Удалить «"+Data.S(item,"name")+"»? Отменить удаление нельзя; снимки в актах сохранятся."))return;await Api.Call("/api/equipment/"+item["id"]+"?version="+item["version"],"DELETE");await Reload();}
/// <summary>
/// Presets come from a static JSON file. The chosen preset fills a new-item form with qty as the
/// required quantity and 0 in stock. Nothing is saved until that form is confirmed.
/// </summary>
async Task Catalog(){var presets=Data.Rows(await Api.Call("/static/equipment-presets.json"));using(Form form=new Form()){UI.Style(form);form.Text="Типовой перечень АСИ";form.Width=650;form.Height=600;ListBox list=new ListBox{Dock=DockStyle.Fill};foreach(var d in presets)list.Items.Add(new Pick{Value=d,Text=Data.S(d,"name")+" · "+Data.S(d,"category")});form.Controls.Add(list);Button button=UI.Button("Выбрать",()=>{if(list.SelectedItem!=null)form.DialogResult=DialogResult.OK;});button.Dock=DockStyle.Bottom;form.Controls.Add(button);if(Modal(form)==DialogResult.OK){Dictionary<string,object> p=((Pick)list.SelectedItem).Value;await EditItem(null,Data.Map("name",p["name"],"category",p["category"],"unit",p["unit"],"required_qty",p["qty"],"actual_qty",0,"test_interval_months",p["interval_months"],"notes",p["note"]));}}}

/// <summary>
/// Date defaults to today as yyyy-MM-dd, and inspector to the user's full name, or the login when
/// that is empty. After the save, the acts are reloaded and their tab is shown.
/// </summary>
async Task NewInspection(){if(Ship==null||!Write("inspections.write"))return;int id=Data.I(Ship,"id");using(EditForm f=new EditForm("Новый осмотр",new[]{new Field("number","Номер акта","text",true),new Field("date","Дата","date",true),new Field("inspector","Инспектор","text",true)},Data.Map("date",DateTime.Today.ToString("yyyy-MM-dd"),"inspector",Data.S(User,"full_name")==""?Data.S(User,"login"):Data.S(User,"full_name")),async body=>{body["ship_id"]=id;await Api.Call("/api/inspections","POST",body);}))Modal(f);await Reload();await LoadActs();tabs.SelectedIndex=1;}
/// <summary>
/// Reloads after the act dialog closes, since it may have changed equipment or acts.
/// </summary>
async Task OpenInspection(){Dictionary<string,object> item=Selected(acts,inspections);if(item==null)return;using(InspectionForm f=new InspectionForm(this,item))Modal(f);await Reload();}
/// <summary>
/// Runs synchronously and needs reports.read. It returns a completed task so it fits Run.
/// </summary>
Task PrintInspection(){Dictionary<string,object> row=Selected(acts,inspections);if(row!=null&&Can("reports.read"))Reports.Print(this,row);return Task.FromResult(0);}
}}
