using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BoatAppNative {
 /// <summary>
 /// JSON over HTTPS to the BoatApp server; a non-2xx answer becomes ApiError with the server's
 /// "error" text.
 /// </summary>
 class Api:IDisposable {
  // Read once: the BOATAPP_SERVER setting points the client (and the update check) at another server.
  public static readonly string Server=string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BOATAPP_SERVER"))?"https://boatapp.cybetia.ru":Environment.GetEnvironmentVariable("BOATAPP_SERVER").TrimEnd('/');
  readonly HttpClient client;public string Token;public readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  public Api(string server){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;client=new HttpClient{BaseAddress=new Uri(server),Timeout=TimeSpan.FromMinutes(2)};}
  async Task<HttpResponseMessage> Send(string path,string method,object body,byte[] file){
   var request=new HttpRequestMessage(new HttpMethod(method),path);
   if(file!=null)request.Content=new ByteArrayContent(file);else if(body!=null)request.Content=new StringContent(Json.Serialize(body),Encoding.UTF8,"application/json");
   if(Token!=null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Token);
   var response=await client.SendAsync(request).ConfigureAwait(false);if(response.IsSuccessStatusCode)return response;
   string text=await response.Content.ReadAsStringAsync().ConfigureAwait(false),message=null;response.Dispose();
   // A proxy or crash page is not JSON; the status code is then the only thing to show.
   try{message=Data.S(Json.DeserializeObject(text) as Dictionary<string,object>,"error");}catch(ArgumentException){}
   throw new ApiError((int)response.StatusCode,string.IsNullOrEmpty(message)?"Ошибка сервера ("+(int)response.StatusCode+")":message);
  }
  public async Task<object> Call(string path,string method="GET",object body=null,byte[] file=null){using(var response=await Send(path,method,body,file).ConfigureAwait(false)){var text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);return text.Trim()==""?null:Json.DeserializeObject(text);}}
  public async Task<byte[]> Bytes(string path,string method="GET",object body=null){using(var response=await Send(path,method,body,null).ConfigureAwait(false))return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);}
  public void Dispose(){client.Dispose();}
 }
}
