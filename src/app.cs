/*
 * Windows Forms dialogs sign a user in and edit an inspection act, and helpers render that act as
 * plain text and print it. LoginForm posts the credentials and stores the returned access token on
 * the Api object, which InspectionForm later reaches through main.Api to PUT the edited findings.
 * InspectionForm fills a grid from the snapshot items, keeps each source item in its row's Tag,
 * and rebuilds the findings from the grid when saving. Reports.State turns state codes into the
 * combo labels that the save handler maps back to codes, and Reports.Print splits Reports.Text
 * across pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;

namespace BoatAppNative {
 class LoginForm:Form {
  public LoginForm(Api api){
   UI.Style(this);Text="Вход в BoatApp";Width=430;Height=320;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
   var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(28),ColumnCount=1};
   panel.Controls.Add(new Label{Text="BOATAPP · Вход",Font=new Font("Segoe UI",18,FontStyle.Bold),AutoSize=true});
   panel.Controls.Add(new Label{Text="Логин",AutoSize=true});var login=new TextBox{Dock=DockStyle.Top};panel.Controls.Add(login);
   panel.Controls.Add(new Label{Text="Пароль",AutoSize=true});var password=new TextBox{Dock=DockStyle.Top,UseSystemPasswordChar=true};panel.Controls.Add(password);
   // The button is created with an empty handler so the async handler below can refer to the
   // button itself to disable it.
   var button=UI.Button("Войти",delegate{});
   button.Click+=async delegate{
    // The button stays disabled while the request runs, so repeated clicks don't start another
    // login; finally re-enables it even after an error.
    try{button.Enabled=false;var result=(Dictionary<string,object>)await api.Call("/api/login","POST",Data.Map("login",login.Text.Trim(),"password",password.Text));
     // The password box is cleared once the token is stored, and DialogResult OK tells the caller
     // the sign-in succeeded.
     api.Token=Data.S(result,"access_token");password.Clear();DialogResult=DialogResult.OK;Close(); }
    catch(Exception x){UI.Error(this,x);}
    finally{button.Enabled=true;}
   };
   panel.Controls.Add(button);AcceptButton=button;Controls.Add(panel);
  }
 }

 class InspectionForm:Form {
  public InspectionForm(MainForm main,Dictionary<string,object>inspection){
   UI.Style(this);Text="Акт "+Data.S(inspection,"number");Width=1160;Height=760;
   // Any status other than "draft", or missing inspections.write permission, makes the grid and
   // summary read-only and hides the save button.
   bool locked=Data.S(inspection,"status")!="draft"||!main.Can("inspections.write");
   var items=Data.Rows(((Dictionary<string,object>)inspection["snapshot"])["items"]);
   var grid=UI.Grid();grid.ReadOnly=locked;
   grid.Columns.Add("name","Имущество");grid.Columns["name"].Width=300;grid.Columns["name"].ReadOnly=true;
   grid.Columns.Add("location","Место");grid.Columns["location"].ReadOnly=true;grid.Columns["location"].Width=140;
   grid.Columns.Add("norm","Норма");grid.Columns["norm"].ReadOnly=true;grid.Columns["norm"].Width=70;
   // With an int ValueType the grid parses typed quantities. Bad input raises DataError, which is
   // suppressed below, so the save handler checks the quantity again.
   grid.Columns.Add("qty","Факт");grid.Columns["qty"].ValueType=typeof(int);grid.Columns["qty"].Width=70;
   var state=new DataGridViewComboBoxColumn{Name="state",HeaderText="Результат",Width=150};state.Items.AddRange("Не проверено","Годен","Замечание","Не годен");grid.Columns.Add(state);
   grid.Columns.Add("comment","Замечание");grid.Columns["comment"].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;
   // The row Tag keeps the original item dictionary so that saving can read its item_id.
   foreach(var i in items){int r=grid.Rows.Add(Data.S(i,"name"),Data.S(i,"location"),Data.I(i,"required_qty"),Data.I(i,"found_qty"),Reports.State(Data.S(i,"state")),Data.S(i,"comment"));grid.Rows[r].Tag=i;}
   grid.DataError+=delegate(object s,DataGridViewDataErrorEventArgs e){e.ThrowException=false;};
   var summary=new TextBox{Multiline=true,Dock=DockStyle.Bottom,Height=80,Text=Data.S(inspection,"summary"),ReadOnly=locked,ScrollBars=ScrollBars.Vertical};
   var complete=new CheckBox{Text="Завершить осмотр (после сохранения нельзя редактировать)",AutoSize=true,Enabled=!locked&&main.Can("inspections.complete")};
   var bar=UI.Bar();bar.Dock=DockStyle.Bottom;bar.Controls.Add(complete);
   if(!locked){var save=UI.Button("Сохранить",delegate{});save.Click+=async delegate{
    // EndEdit commits the cell still being edited so the loop reads its final value.
    try{grid.EndEdit();var rows=new List<Dictionary<string,object>>();
     // Input such as "-1" or "2.5" aborts the whole save with this message before anything is
     // sent.
     foreach(DataGridViewRow r in grid.Rows){int qty;if(!int.TryParse(Convert.ToString(r.Cells["qty"].EditedFormattedValue),out qty)||qty<0)throw new Exception("Фактическое количество должно быть целым числом от 0.");
      // Labels map back to codes, and any other value becomes "unchecked". An item loaded as
      // "defect" is shown as Замечание, so it is saved as "note".
      string st=Convert.ToString(r.Cells["state"].Value);rows.Add(Data.Map("item_id",((Dictionary<string,object>)r.Tag)["item_id"],"found_qty",qty,"state",st=="Годен"?"ok":st=="Замечание"?"note":st=="Не годен"?"fail":"unchecked","comment",Convert.ToString(r.Cells["comment"].Value)));}
     // The confirmation comes after validation. Declining returns without sending, and finally
     // re-enables the button.
     if(complete.Checked && !UI.Confirm(this,"Завершить осмотр? Дальнейшее редактирование будет недоступно."))return;save.Enabled=false;
     // The act's version is sent together with the edits.
     await main.Api.Call("/api/inspections/"+inspection["id"],"PUT",Data.Map("version",inspection["version"],"summary",summary.Text,"complete",complete.Checked,"findings",rows));
     DialogResult=DialogResult.OK;Close();
    }catch(Exception ex){UI.Error(this,ex);}finally{save.Enabled=true;}
   };bar.Controls.Add(save);}
   bar.Controls.Add(UI.Button("Закрыть",delegate{Close();}));
   Controls.Add(grid);Controls.Add(summary);Controls.Add(new Label{Text="Итоги осмотра",Dock=DockStyle.Bottom,Height=25});Controls.Add(bar);
  }
 }

 static class Reports {
  /// <summary>
  /// Both "note" and "defect" map to the same label. Unknown or empty codes show as not checked.
  /// </summary>
  public static string State(string state){switch(state){case "ok":return"Годен";case "fail":return"Не годен";case "note":case "defect":return"Замечание";default:return"Не проверено";}}
  public static string Text(Dictionary<string,object>inspection){
   var snap=(Dictionary<string,object>)inspection["snapshot"];
   var text=new StringBuilder();
   text.AppendLine((Data.S(inspection,"status")=="draft"?"ЧЕРНОВИК · ":"")+"АКТ ОСМОТРА "+Data.S(inspection,"number"));
   text.AppendLine("Судно: "+Data.S((Dictionary<string,object>)snap["ship"],"name"));
   text.AppendLine("Дата: "+Data.Date(inspection,"date")+" · Инспектор: "+Data.S(inspection,"inspector"));
   text.AppendLine();
   int n=0;
   foreach(var item in Data.Rows(snap["items"])){
    text.AppendLine((++n)+". "+Data.S(item,"name"));
    text.AppendLine("Место: "+Data.S(item,"location")+" · Норма: "+Data.I(item,"required_qty")+" · Факт: "+Data.I(item,"found_qty")+" "+Data.S(item,"unit"));
    text.AppendLine("Результат: "+State(Data.S(item,"state")));
    // A remark line is written only when the comment is non-empty.
    if(Data.S(item,"comment")!="")text.AppendLine("Замечание: "+Data.S(item,"comment"));
    text.AppendLine();
   }
   text.AppendLine("Итоги: "+Data.S(inspection,"summary"));
   text.AppendLine();text.AppendLine("Подпись инспектора: __________________");
   return text.ToString();
  }
  public static void Print(IWin32Window owner,Dictionary<string,object>inspection){
   using(PrintDocument doc=new PrintDocument()){
    doc.DocumentName="Акт "+Data.S(inspection,"number");
    string text=Text(inspection);
    int offset=0;
    using(Font font=new Font("Arial",10F)){
     // BeginPrint resets offset, so each print run starts again from the first character.
     doc.BeginPrint+=delegate{offset=0;};
     doc.PrintPage+=delegate(object s,PrintPageEventArgs e){
      string rest=text.Substring(offset);
      using(var format=new StringFormat(StringFormatFlags.LineLimit)){
       // MeasureString with LineLimit counts the characters that fit as whole lines in the
       // margins. Those are drawn and offset moves past them. For example, if 3000 of 5000
       // characters fit, page two starts at 3000. A count of zero ends the job so it can't loop on
       // empty pages.
       int chars,lines;e.Graphics.MeasureString(rest,font,e.MarginBounds.Size,format,out chars,out lines);if(chars<=0){e.HasMorePages=false;return;}e.Graphics.DrawString(rest.Substring(0,chars),font,Brushes.Black,e.MarginBounds,format);offset+=chars;e.HasMorePages=offset<text.Length;
      }
     };
     // The document prints only when the dialog returns OK.
     using(var dialog=new PrintDialog{Document=doc,UseEXDialog=true})if(dialog.ShowDialog(owner)==DialogResult.OK)doc.Print();
    }
   }
  }
 }

} // end BoatAppNative
