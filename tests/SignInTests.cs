/*
 * Tests sign-in against the server at Api.Server by driving the login form through Ui, which
 * answers each window as it opens. The right pair must close the form with OK and give a token
 * that /api/me maps back to "admin". The wrong pair must leave no token, show exactly one error
 * message and get a 401 from /api/login.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BoatAppNative;
using Xunit;

static class Stub { public const string AdminPassword="BoatApp-admin-2026"; }

public class SignInTests {
 [Fact] public void LoginFormSignsInWithTheRightPairOnly(){
  using(var api=new Api(Api.Server)){
   DialogResult result=DialogResult.None;
   new Ui().Then(Ui.SignIn("admin",Stub.AdminPassword)).Run(async()=>{using(var form=new LoginForm(api))result=form.ShowDialog();});
   Assert.Equal(DialogResult.OK,result);Assert.False(string.IsNullOrEmpty(api.Token));
   Assert.Equal("admin",Data.S(Fleet.Call(api,"/api/me"),"login"));
  }
  using(var api=new Api(Api.Server)){
   // The message box answer presses OK and closes the form only after the box has gone, because
   // windows under a modal box stay disabled until it closes. The form variable is set inside the
   // job before any timer tick can run this answer.
   LoginForm form=null;var ui=new Ui().Then(Ui.SignIn("admin","wrong password")).Then(box=>{Ui.Ok(box);Ui.After(form.Close);});
   ui.Run(async()=>{using(form=new LoginForm(api))form.ShowDialog();});
   Assert.Null(api.Token);Assert.Contains("Неверный логин или пароль",ui.Messages.Single());
   Assert.Equal(401,Fleet.Refused(()=>Fleet.Call(api,"/api/login","POST",Data.Map("login","admin","password","wrong password"))).Status);
  }
 }

 [Fact] public void SmokeTestFetchesTheIconAndExitsZero(){
  // Deleting first means the file checked later was written by this run; File.Delete does not
  // throw when the file is missing.
  var dir=Path.GetDirectoryName(typeof(Api).Assembly.Location);var result=Path.Combine(dir,"smoke-result.txt");File.Delete(result);
  var start=new ProcessStartInfo("mono",'"'+Path.Combine(dir,"BoatApp.exe")+"\" --smoke-test"){UseShellExecute=false};
  using(var process=Process.Start(start)){Assert.True(process.WaitForExit(60000));Assert.Equal(0,process.ExitCode);}
  int size;using(var api=new Api(Api.Server))size=api.Bytes("/static/boat-icon.svg").Result.Length;
  // The smoke run must report the same icon byte count the test got over its own connection.
  Assert.Contains("HTTPS bytes="+size+";",File.ReadAllText(result));
 }
}
