using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BoatAppNative;
using Xunit;

// The tests share the stub's data and the one UI thread.
[assembly: CollectionBehavior(DisableTestParallelization=true)]

// Drives the client's windows as a user would: a job runs on a UI thread with a message loop, and
// each window that opens on top (a dialog, a message box) is handed to the next answer in turn.
class Ui {
 Queue<Action<Form>> answers=new Queue<Action<Form>>();readonly HashSet<Form> seen=new HashSet<Form>();
 public readonly List<string> Messages=new List<string>();Exception failure;
 public Ui Then(Action<Form> answer){answers.Enqueue(answer);return this;}
 public static Api SignedIn(string login="admin",string password=Stub.AdminPassword){var api=new Api(Api.Server);api.Token=Data.S((Dictionary<string,object>)api.Call("/api/login","POST",Data.Map("login",login,"password",password)).Result,"access_token");return api;}
 // One UI thread serves every test: Mono's WinForms posts async continuations to the thread that
 // first made its synchronization context, so a second UI thread would never get them.
 static readonly Form host=Host();
 static Form Host(){Form form=null;var ready=new ManualResetEventSlim();var thread=new Thread(()=>{form=new Form{ShowInTaskbar=false,Opacity=0};form.Shown+=delegate{ready.Set();};Application.Run(form);}){IsBackground=true};thread.SetApartmentState(ApartmentState.STA);thread.Start();ready.Wait();return form;}
 public void Run(Func<Task> job,int seconds=60){
  failure=null;var done=new ManualResetEventSlim();
  host.BeginInvoke((Action)(async()=>{
   var timer=new System.Windows.Forms.Timer{Interval=100};var watch=System.Diagnostics.Stopwatch.StartNew();
   timer.Tick+=delegate{
    // Past its time the job fails and every window closes, so a stuck dialog cannot hang the run.
    if(watch.Elapsed.TotalSeconds>seconds){failure=failure??new TimeoutException("UI job did not end");foreach(var f in Application.OpenForms.Cast<Form>().Where(f=>f!=host).Reverse().ToList())f.Close();return;}
    var top=Application.OpenForms.Cast<Form>().LastOrDefault(f=>f!=host&&f.Visible&&!seen.Contains(f)&&(f.Modal||f.GetType().Name=="MessageBoxForm"));
    if(top==null)return;seen.Add(top);
    if(top.GetType().Name=="MessageBoxForm")Messages.Add(Convert.ToString(top.GetType().GetField("msgbox_text",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(top)));
    if(answers.Count==0){failure=failure??new Exception("Unexpected window: "+top.Text);top.Close();return;}
    try{answers.Dequeue()(top);}catch(Exception e){failure=failure??e;top.Close();}
   };
   timer.Start();try{await job();}catch(Exception e){failure=failure??e;}finally{timer.Dispose();done.Set();}
  }));
  done.Wait();
  if(failure!=null)throw new Exception(failure.Message+" "+string.Join(" | ",Messages),failure);
 }
 // The main window as Program opens it: it asks for sign-in on show, and the job starts once it is idle.
 public void Main(Func<MainForm,Task> job,string login="admin",string password=Stub.AdminPassword){
  answers=new Queue<Action<Form>>(new[]{SignIn(login,password)}.Concat(answers));
  Run(async()=>{using(var api=new Api(Api.Server))using(var main=new MainForm(api,true)){main.Show();await Idle(main);await job(main);await Idle(main);main.Close();}});
 }
 public static Action<Form> SignIn(string login,string password){return f=>{var boxes=Controls(f).OfType<TextBox>().ToList();boxes[0].Text=login;boxes[1].Text=password;Click(f,"Войти");};}
 // MainForm.Run drops a click while an action runs, so each step waits for the window to be idle.
 public static async Task Idle(MainForm main){await Task.Delay(150);while(main.Busy||main.User==null||main.ActiveEditor!=null){if(main.IsDisposed)throw new Exception("The main window closed");await Task.Delay(100);}}
 public static async Task Press(MainForm main,string text){await Idle(main);Click(main,text);await Idle(main);}
 public static DataGridView Grid(Control root,int index=0){return Controls(root).OfType<DataGridView>().ElementAt(index);}
 public static List<string> Column(DataGridView grid,string column){return grid.Rows.Cast<DataGridViewRow>().Select(r=>Convert.ToString(r.Cells[column].FormattedValue)).ToList();}
 public static void Choose(DataGridView grid,string column,string value){var row=grid.Rows.Cast<DataGridViewRow>().First(r=>Convert.ToString(r.Cells[column].Value)==value);grid.CurrentCell=row.Cells[column];}
 public static ComboBox Ships(MainForm main){return Controls(main).OfType<ComboBox>().First(c=>c.Items.Count>0&&c.Items[0] is Pick);}
 public static async Task Ship(MainForm main,string name){await Idle(main);var box=Ships(main);box.SelectedItem=box.Items.Cast<Pick>().First(p=>p.Text.StartsWith(name));await Idle(main);}
 public static IEnumerable<Control> Controls(Control root){foreach(Control c in root.Controls){yield return c;foreach(var d in Controls(c))yield return d;}}
 public static Button Button(Control root,string text){return Controls(root).OfType<Button>().First(b=>b.Text==text||b.Text=="&"+text);}
 // Posted, not run in place: a click that opens a modal window would otherwise block the answer,
 // and Mono does not tick the timer again until the answer returns.
 public static void Click(Control root,string text){var button=Button(root,text);if(!button.Enabled)throw new Exception("Disabled: "+text);button.BeginInvoke((Action)button.PerformClick);}
 // The control that follows a field's label in an EditForm; a check box is found by its own text.
 public static Control Field(Form form,string label){var all=Controls(form).ToList();var box=all.OfType<CheckBox>().FirstOrDefault(c=>c.Text==label);if(box!=null)return box;int at=all.FindIndex(c=>c is Label&&(c.Text==label||c.Text==label+" *"));if(at<0)throw new Exception("No field "+label);return all[at+1];}
 public static void Set(Form form,string label,object value){var c=Field(form,label);if(c is CheckBox b)b.Checked=(bool)value;else if(c is NumericUpDown n)n.Value=Convert.ToDecimal(value);else if(c is DateTimePicker d){if(value==null)d.Checked=false;else{d.Value=(DateTime)value;d.Checked=true;}}else if(c is ComboBox box&&box.DropDownStyle==ComboBoxStyle.DropDownList)box.SelectedItem=value;else c.Text=Convert.ToString(value);}
 // Runs once the window above has closed: Mono keeps the windows under a modal box disabled until then.
 public static void After(Action action){var timer=new System.Windows.Forms.Timer{Interval=300};timer.Tick+=delegate{timer.Dispose();action();};timer.Start();}
 // An answer that runs steps inside a window (the administration window) and closes it after them.
 public Action<Form> Flow(Func<Form,Task> steps){return f=>After(async()=>{try{await steps(f);}catch(Exception e){failure=failure??e;}finally{f.Close();}});}
 public static async Task Until(Func<bool> done){for(int i=0;i<100&&!done();i++)await Task.Delay(100);Assert.True(done(),"Not reached in time");}
 // A file dialog: the path goes into its file name box.
 public static Action<Form> File(string path,string button){return f=>{Controls(f).OfType<ComboBox>().First(c=>c.DropDownStyle==ComboBoxStyle.DropDown).Text=path;Click(f,button);};}
 public static Action<Form> Yes=f=>Click(f,"Yes"),Ok=f=>Click(f,"OK");
 public static Action<Form> Edit(params object[] pairs){return f=>{Assert.IsType<EditForm>(f);for(int i=0;i<pairs.Length;i+=2)Set(f,(string)pairs[i],pairs[i+1]);Click(f,"Сохранить");};}
}
