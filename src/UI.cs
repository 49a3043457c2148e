/*
 * Shared Windows Forms building blocks: fixed colours, styling helpers, a grid, a button bar,
 * message boxes and a generic edit dialog. EditForm turns a list of Field descriptions and a value
 * dictionary into one control per field in a single-column table, keyed by Field. On save it
 * refuses empty required text fields, builds a fresh dictionary from the controls through Body and
 * awaits the caller's save delegate, closing with DialogResult.OK only when that delegate returns
 * without throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BoatAppNative {
 static class UI {
  public static readonly Color Navy=Color.FromArgb(16,42,67),Teal=Color.FromArgb(0,137,140);
  // Blank placeholder: the brand image is not part of these sources.
  public static readonly Image Logo=new Bitmap(40,40);
  public static void Style(Form form){form.Font=new Font("Segoe UI",9);form.BackColor=Color.White;form.StartPosition=FormStartPosition.CenterParent;}
  /// <summary>
  /// The handler drops sender and event args, so callers pass a plain Action; an async lambda
  /// passed here runs as async void, so it has to catch its own exceptions, as EditForm's save
  /// handler does.
  /// </summary>
  public static Button Button(string text,Action click){var button=new Button{Text=text,AutoSize=true,Height=32,Margin=new Padding(4),FlatStyle=FlatStyle.Flat};button.Click+=delegate{click();};return button;}
  // One selected row and no new-row line: the inspection save loop and MainForm.Selected rely on it.
  // Rows are tall enough for the status pill that MainForm paints 8 px inside each cell.
  public static DataGridView Grid(){var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,BackgroundColor=Color.White};grid.RowTemplate.Height=34;return grid;}
  public static FlowLayoutPanel Bar(){return new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(4)};}
  public static void Combo(ComboBox box){box.FlatStyle=FlatStyle.Flat;box.MaxDropDownItems=20;}
  public static void Error(IWin32Window owner,Exception error){MessageBox.Show(owner,error.Message,"BoatApp",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  public static bool Confirm(IWin32Window owner,string text){return MessageBox.Show(owner,text,"BoatApp",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;}
 }

 /// <summary>
 /// ComboBox and ListBox show an item through ToString, so a Pick shows its Text while Id and Value
 /// travel with it.
 /// </summary>
 class Pick { public int Id;public Dictionary<string,object> Value;public string Text;public override string ToString(){return Text;} }

 /// <summary>
 /// One field of an EditForm; types text, memo, password, number, bool, date, choice.
 /// </summary>
 class Field {
  public readonly string Name,Label,Type;public readonly bool Required;public readonly string[] Options;
  /// <summary>
  /// A null options array becomes an empty one, so EditForm can read Options.Length without a null
  /// check. Any options on a field that is not "choice" make it an editable combo box.
  /// </summary>
  public Field(string name,string label,string type="text",bool required=false,params string[] options){Name=name;Label=label;Type=type;Required=required;Options=options??new string[0];}
 }

 class EditForm:Form {
  /// <summary>
  /// Stays empty unless the caller sets its Text after construction.
  /// </summary>
  public readonly Label Warning=new Label{Dock=DockStyle.Top,ForeColor=Color.FromArgb(220,38,38),AutoSize=true,Padding=new Padding(12,6,12,0)};
  /// <summary>
  /// Keyed by the Field object, so two Field instances with the same Name each get a control, but
  /// Body keeps only one value for that name.
  /// </summary>
  readonly Dictionary<Field,Control> controls=new Dictionary<Field,Control>();
  public EditForm(string title,IEnumerable<Field> fields,Dictionary<string,object> values,Func<Dictionary<string,object>,Task> save,bool readOnly=false){
   UI.Style(this);Text=title;Width=560;Height=620;
   var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,AutoScroll=true,Padding=new Padding(12)};
   foreach(var field in fields){
    var value=Data.V(values,field.Name);Control control;
    // A missing value leaves the box unchecked; a string that Convert.ToBoolean cannot read, such
    // as "yes", throws FormatException here.
    if(field.Type=="bool")control=new CheckBox{Text=field.Label,Checked=value!=null&&Convert.ToBoolean(value),AutoSize=true};
    else if(field.Type=="number")control=new NumericUpDown{Minimum=0,Maximum=int.MaxValue,Value=value==null?0:Convert.ToDecimal(value),Width=160};
    else if(field.Type=="date"){DateTime date;bool known=DateTime.TryParse(Convert.ToString(value),out date);control=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",ShowCheckBox=!field.Required,Value=known?date:DateTime.Today,Checked=known||field.Required,Width=160};}
    else if(field.Type=="choice"||field.Options.Length>0){var box=new ComboBox{DropDownStyle=field.Type=="choice"?ComboBoxStyle.DropDownList:ComboBoxStyle.DropDown,Width=500};box.Items.AddRange(field.Options);if(field.Type=="choice")box.SelectedItem=Convert.ToString(value);else box.Text=Convert.ToString(value);control=box;}
    else control=new TextBox{Text=Convert.ToString(value),Multiline=field.Type=="memo",Height=field.Type=="memo"?90:24,ScrollBars=field.Type=="memo"?ScrollBars.Vertical:ScrollBars.None,UseSystemPasswordChar=field.Type=="password",Width=500,ReadOnly=readOnly};
    // Read-only text stays selectable so that a shown key can be copied; other controls are locked.
    if(readOnly&&!(control is TextBox))control.Enabled=false;
    // A checkbox shows its own text, so bool fields get no separate label; required fields get a
    // trailing " *".
    if(field.Type!="bool")panel.Controls.Add(new Label{Text=field.Label+(field.Required?" *":""),AutoSize=true,Margin=new Padding(3,8,3,0)});
    panel.Controls.Add(control);controls[field]=control;
   }
   // Right-to-left flow puts the first added button at the right edge. Cancel is added before
   // Save, so Cancel sits rightmost with Save to its left.
   var bar=UI.Bar();bar.Dock=DockStyle.Bottom;bar.FlowDirection=FlowDirection.RightToLeft;
   if(readOnly||save==null)bar.Controls.Add(UI.Button("Закрыть",Close));
   else{
    // The lambda disables and re-enables its own button, so ok is declared before the lambda that
    // uses it and assigned afterwards.
    Button ok=null;ok=UI.Button("Сохранить",async()=>{
     // Number, date and bool controls always hold a value, so only text-like fields are checked. A
     // choice field with nothing selected has Text "" and is refused.
     var empty=controls.Keys.FirstOrDefault(f=>f.Required&&f.Type!="bool"&&f.Type!="number"&&f.Type!="date"&&controls[f].Text.Trim()=="");
     // An empty required field is refused here, so nothing is sent.
     if(empty!=null){MessageBox.Show(this,"Заполните поле «"+empty.Label+"».","BoatApp");controls[empty].Focus();return;}
     // Disabled while the save is awaited, so a second click cannot start a second save.
     ok.Enabled=false;
     // The user can close the form while the save is still awaited, so the error box and
     // re-enabling are skipped once the form is disposed.
     try{await save(Body());DialogResult=DialogResult.OK;Close();}catch(Exception x){if(!IsDisposed)UI.Error(this,x);}finally{if(!IsDisposed)ok.Enabled=true;}
    });
    // With a memo present there is no accept button, so Enter in the multi-line box is not taken
    // as Save.
    bar.Controls.Add(UI.Button("Отмена",Close));bar.Controls.Add(ok);AcceptButton=controls.Keys.Any(f=>f.Type=="memo")?null:ok;
   }
   // Add order matters for docking: the Fill panel is added first, so the top Warning and the
   // bottom bar get their space and the panel takes what is left.
   Controls.Add(panel);Controls.Add(Warning);Controls.Add(bar);
  }
  Dictionary<string,object> Body(){
   var body=new Dictionary<string,object>();
   foreach(var pair in controls){var c=pair.Value;switch(pair.Key.Type){
    case "bool":body[pair.Key.Name]=((CheckBox)c).Checked;break;
    // Truncates to int. The control's range is 0 to int.MaxValue and its default has no decimal
    // places, so the value fits.
    case "number":body[pair.Key.Name]=(int)((NumericUpDown)c).Value;break;
    // A required date is always sent as yyyy-MM-dd. An optional date whose checkbox is cleared is
    // sent as null.
    case "date":var picker=(DateTimePicker)c;body[pair.Key.Name]=picker.Checked||pair.Key.Required?picker.Value.ToString("yyyy-MM-dd"):null;break;
    // Text, memo, password and both kinds of combo box send their Text, so a choice with nothing
    // selected sends "".
    default:body[pair.Key.Name]=c.Text;break;}}
   return body;
  }
 }
}
