/*
 * Tests the update path. The first test signs in, waits for the main window to offer version
 * 1.1.0, and clicks it. It then waits for the window to close. Finally it checks the setup.log in
 * the one new BoatApp-update-* temp folder, which must hold the silent-install arguments with this
 * process id. The second test checks that AppRelease.Parse accepts a description built from
 * Updates.Check's own values and throws when any single field changes. It also checks that
 * Updates.Matches rejects the download once one bit flips.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BoatAppNative;
using Xunit;

public class UpdateTests {
 [Fact] public void NewerReleaseIsDownloadedCheckedAndStarted(){
  // Existing update folders are recorded so the one this run creates is the only new one.
  var before=new HashSet<string>(Directory.GetDirectories(Path.GetTempPath(),"BoatApp-update-*"));
  new Ui().Then(Ui.SignIn("admin",Stub.AdminPassword)).Run(async()=>{
   using(var api=new Api(Api.Server)){var main=new MainForm(api,true);main.Show();
    await Ui.Until(()=>Ui.Controls(main).OfType<Button>().Any(b=>b.Text=="Обновить до 1.1.0"));
    Ui.Click(main,"Обновить до 1.1.0");await Ui.Until(()=>main.IsDisposed);}
  });
  var log=Directory.GetDirectories(Path.GetTempPath(),"BoatApp-update-*").Where(d=>!before.Contains(d)).Select(d=>Path.Combine(d,"setup.log")).Single();
  // The log can appear after the window closes, so this polls for up to about ten seconds (100
  // tries of 100 ms).
  for(int i=0;i<100&&!File.Exists(log);i++)System.Threading.Thread.Sleep(100);
  Assert.Equal("/S /UPDATEPID="+Process.GetCurrentProcess().Id+" /RESTART",File.ReadAllText(log));
 }

 [Fact] public void ReleaseDescriptionsAreRefusedUnlessExact(){
  var release=Updates.Check().Result;Assert.Equal(new Version(1,1,0),release.Version);
  var good=Data.Map("version","1.1.0","url",release.Url.ToString(),"sha256",release.Hash,"size",release.Size);
  Assert.Equal(release.Url,AppRelease.Parse(good).Url);
  var url=release.Url.ToString();
  // Each change alters one field. The URL gets a different scheme, host or port, or an added
  // query. The hash is one character short or starts with a non-hex 'z'. The size becomes 0 or
  // 50000001.
  foreach(var change in new[]{Data.Map("url",url.Replace("https:","http:")),Data.Map("url",url.Replace("localhost","127.0.0.1")),Data.Map("url",url.Replace("localhost","localhost:8443")),Data.Map("url",url+"?x=1"),
    Data.Map("sha256",release.Hash.Substring(1)),Data.Map("sha256","z"+release.Hash.Substring(1)),Data.Map("size",0),Data.Map("size",50000001)}){
   // Copying good keeps the other fields as they were when Parse accepted them, so only the
   // changed field differs.
   var bad=new Dictionary<string,object>(good);foreach(var p in change)bad[p.Key]=p.Value;
   Assert.Throws<Exception>(()=>AppRelease.Parse(bad));
  }
  var bytes=Fleet.Admin.Bytes(release.Url.AbsolutePath).Result;Assert.True(Updates.Matches(bytes,release));
  // Flipping one bit in the middle byte keeps the length, so only the content differs from the
  // release.
  bytes[bytes.Length/2]^=1;Assert.False(Updates.Matches(bytes,release));
 }
}
