/*
 * Wraps a JSON HTTP API for a WPF client: a bearer-token session with refresh, shared GET reads,
 * per-action cooldowns, rate-limit backoff, a saved session file and size-bounded media and image
 * downloads with caching. Calls flow from Call through WriteRequest or the read table into
 * Request, which holds a cooldown ticket around RequestNetwork, where 429, 401 and error bodies
 * are handled. SessionVersion is the shared state: server, account and login changes bump it,
 * cache and read keys include it, and in-flight work compares it to drop results from an older
 * session. SetBase must run before any Call, since paths are appended to BaseUrl.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Cyvitec.Wpf {
  public sealed partial class PlatformApi : IDisposable {
    readonly HttpClient mediaHttp = NewHttp();
    /// <summary>
    /// Caps LoadMedia at 8 downloads running at once; later callers wait in WaitAsync.
    /// </summary>
    readonly SemaphoreSlim mediaDownloads = new SemaphoreSlim(8, 8);
    /// <summary>
    /// Presence requests and monitor PUTs are sent over this separate client and its own connection
    /// pool.
    /// </summary>
    readonly HttpClient presenceHttp = NewHttp();
    readonly HttpClient http = NewHttp();
    /// <summary>
    /// Serializes token renewal; waiters compare Token with the token they sent and skip Renew when
    /// another caller already replaced it.
    /// </summary>
    readonly SemaphoreSlim refreshLock=new SemaphoreSlim(1,1);
    /// <summary>
    /// In-flight GETs keyed by origin, token, session and path, so identical reads share one
    /// request; every write empties it.
    /// </summary>
    readonly Dictionary<string,Task<JObject>> pendingReads=new Dictionary<string,Task<JObject>>();
    /// <summary>
    /// Restored from action-cooldowns.json in DataDirectory.
    /// </summary>
    readonly ActionCooldown actionLimits = CreateActionLimits();
    bool rememberSession;
    /// <summary>
    /// While UtcNow is before this, GETs throw ApiRateLimitException without touching the network;
    /// set by a 429 on a GET and reset on session changes.
    /// </summary>
    DateTime readRetryAt;
    public event Action SessionDisplaced; internal static string TestDataDirectory;
    /// <summary>
    /// A missing or unreadable state file gives null state; the save callback recreates the
    /// directory before each write.
    /// </summary>
    static ActionCooldown CreateActionLimits() {
      var file=Path.Combine(DataDirectory,"action-cooldowns.json");string state=null;
      try{state=File.ReadAllText(file);}catch{}
      return new ActionCooldown(null,state,value=>{Directory.CreateDirectory(DataDirectory);File.WriteAllText(file,value);});
    }
    internal static JObject ParseResponse(string text){
      using(var raw=new System.IO.StringReader(text))
      using(var reader=new Newtonsoft.Json.JsonTextReader(raw)){
        // Keeps date-like strings as plain strings instead of converting them to DateTime.
        reader.DateParseHandling=Newtonsoft.Json.DateParseHandling.None;
        var value=Newtonsoft.Json.Linq.JObject.Load(reader);
        // Reads to the end of the text, so a malformed remainder after the object throws instead
        // of being ignored.
        while(reader.Read()){}
        return value;
      }
    }
    /// <summary>
    /// Takes the token's second dot-separated segment, turns base64url into base64 and pads to a
    /// multiple of 4 (22 characters become 24 with two '='), then returns its "sub" value; a null
    /// token or bad payload gives null.
    /// </summary>
    string CooldownAccount(){try{var part=Token.Split('.')[1].Replace('-','+').Replace('_','/');part=part.PadRight((part.Length+3)/4*4,'=');return (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(part)))["sub"];}catch{return null;}}
    /// <summary>
    /// Caches hold tasks so concurrent loads of one image share work; avatarAnimations keeps raw
    /// GIF bytes and imageLoadRetry gates reloads after failures.
    /// </summary>
    readonly Dictionary<string,Task<BitmapImage>> imageCache=new Dictionary<string,Task<BitmapImage>>();readonly Dictionary<string,byte[]> avatarAnimations=new Dictionary<string,byte[]>();readonly MediaRetry imageLoadRetry=new MediaRetry();
    /// <summary>
    /// Uses Retry-After as seconds or as a date, clamped to 1–300 seconds: a delta of 0 gives 1s,
    /// 900 gives 300s, a date ten minutes ahead gives 300s; no header gives 60s.
    /// </summary>
    internal static DateTime RetryDate(HttpResponseMessage response,DateTime now){
      var after=response.Headers.RetryAfter;
      if(after!=null&&after.Delta!=null)return now.AddSeconds(Math.Max(1,Math.Min(300,after.Delta.Value.TotalSeconds)));
      if(after!=null&&after.Date!=null)return now.AddSeconds(Math.Max(1,Math.Min(300,(after.Date.Value.UtcDateTime-now).TotalSeconds)));
      return now.AddSeconds(60);
    }
    public string BaseUrl { get; private set; }
    internal int SessionVersion { get; private set; }
    public string Token { get; private set; }
    public string RefreshToken { get; private set; }
    public JObject User { get; private set; }
    public static string DataDirectory { get { return TestDataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvitec.Wpf.Comparison"); } }
    public void SetBase(string value) { var uri = new Uri(value); if (!((uri.Scheme == "https") || (uri.Scheme == "http" && uri.IsLoopback)) || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "") throw new ArgumentException("Gunakan alamat server HTTPS tanpa path."); var origin=uri.GetLeftPart(UriPartial.Authority);if(origin!=BaseUrl){SessionVersion++;readRetryAt=DateTime.MinValue;Token=RefreshToken=null;}BaseUrl = origin; }
    /// <summary>
    /// Writes go to WriteRequest, and a DELETE without body sends {}. A GET reuses a pending task
    /// for the same key unless it has completed, and each caller gets its own deep copy so editing
    /// a result cannot change what other callers see.
    /// </summary>
    public Task<JObject> Call(string path, string method = "GET", object body = null) { if(method!="GET") return WriteRequest(path,method,body??(method=="DELETE"?(object)new {}:null)); var key=BaseUrl+"|"+Token+"|"+SessionVersion+"|"+path;lock(pendingReads){Task<JObject> pending;if(!pendingReads.TryGetValue(key,out pending)||pending.IsCompleted){pending=Request(path,method,body,true);pendingReads[key]=pending;ReleaseRead(key,pending);}return ReadCopy(pending);} }
    /// <summary>
    /// Clearing before and after the write means later reads start fresh rather than reusing a read
    /// begun before it; tasks already returned keep running.
    /// </summary>
    async Task<JObject> WriteRequest(string path,string method,object body,IProgress<int> progress=null){lock(pendingReads)pendingReads.Clear();try{return await Request(path,method,body,true,progress);}finally{lock(pendingReads)pendingReads.Clear();}}
    /// <summary>
    /// Swallows the failure because callers observe it through ReadCopy; removes the entry only if
    /// it is still this task, since a newer read may have replaced it.
    /// </summary>
    async Task ReleaseRead(string key,Task<JObject> pending){try{await pending;}catch{}finally{lock(pendingReads){Task<JObject> current;if(pendingReads.TryGetValue(key,out current)&&current==pending)pendingReads.Remove(key);}}}
    static async Task<JObject> ReadCopy(Task<JObject> pending){return (JObject)(await pending).DeepClone();}
    internal Task<JObject> Upload(string path, object body, IProgress<int> progress) { return WriteRequest(path, "PUT", body, progress); }
    async Task<JObject> Request(string path, string method, object body, bool retry, IProgress<int> progress = null) {
      // The ticket covers the whole exchange, including a 401 retry, and End runs even when the
      // request throws.
      var ticket=actionLimits.Begin(BaseUrl,CooldownAccount(),path,method,body);
      try{return await RequestNetwork(path,method,body,retry,progress,ticket);}
      finally{actionLimits.End(ticket);}
    }
    async Task<JObject> RequestNetwork(string path, string method, object body, bool retry, IProgress<int> progress, ActionCooldown.Ticket ticket) {
      if (!path.StartsWith("/v1/", StringComparison.Ordinal) || path.Contains("..") || path.Contains("\\")) throw new ArgumentException("Path API tidak valid.");
      // Fails fast during read backoff; writes are not held back.
      if(method=="GET"&&DateTime.UtcNow<readRetryAt)throw new ApiRateLimitException(readRetryAt,true);
      // Captures token, session and origin at send time so later checks can tell whether they
      // changed meanwhile.
      string requestedToken=Token;int requestedSession=SessionVersion;string requestedOrigin=BaseUrl; using (var request = new HttpRequestMessage(new HttpMethod(method), BaseUrl + path)) {
        request.Headers.TryAddWithoutValidation("X-Cyvitec-Sync","2");
        if (!string.IsNullOrEmpty(Token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body != null) request.Content = progress == null ? (HttpContent)new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") : new UploadContent(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(body)), progress);
        using (var response = await ((path.EndsWith("/presence", StringComparison.Ordinal) || (method == "PUT" && path.EndsWith("/monitor", StringComparison.Ordinal))) ? presenceHttp : http).SendAsync(request)) {
          // Cooldown headers are recorded only if the session did not change while the request was
          // in flight.
          if(requestedSession==SessionVersion){IEnumerable<string> policy,countdown;actionLimits.Observe(requestedOrigin,ticket,(int)response.StatusCode,response.Headers.TryGetValues("X-Cyvitec-Cooldown-Policy",out policy)?policy.FirstOrDefault():null,response.Headers.TryGetValues("X-Cyvitec-Cooldown",out countdown)?countdown.FirstOrDefault():null);}
          // A stage_action_cooldown body becomes a wait message using retryAfterSeconds (1 if
          // absent); any other 429 throws ApiRateLimitException, and only on a GET does it also
          // set read backoff.
          if(response.StatusCode==(HttpStatusCode)429){var retryAt=RetryDate(response,DateTime.UtcNow);var limitText=await response.Content.ReadAsStringAsync();JObject problem=null;try{problem=JObject.Parse(limitText);}catch{}if((string)problem?["error"]=="stage_action_cooldown")throw new InvalidOperationException("Tunggu "+((int?)problem?["retryAfterSeconds"]).GetValueOrDefault(1)+" detik sebelum mengirim reaksi lagi.");if(method=="GET")readRetryAt=retryAt;throw new ApiRateLimitException(retryAt,false);}
          // One retry at most (retry becomes false), never for /v1/auth/ paths and only with a
          // refresh token; the retry reuses the same cooldown ticket.
          if (response.StatusCode == HttpStatusCode.Unauthorized && retry && !path.StartsWith("/v1/auth/") && RefreshToken != null) { await refreshLock.WaitAsync();try{if(Token==requestedToken)await Renew();}finally{refreshLock.Release();}return await RequestNetwork(path, method, body, false,progress,ticket); }
          // Any body that is not a JSON object, an empty one included, becomes an error naming the
          // status code.
          var raw = await response.Content.ReadAsStringAsync(); JObject result;try{result=ParseResponse(raw);}catch{throw new InvalidOperationException("Respons server tidak valid (" + (int)response.StatusCode + ").");}
          // The error field, or "HTTP nnn", becomes the message; session_displaced raises
          // SessionDisplaced before throwing.
          if (!response.IsSuccessStatusCode) { var error = (string)result["error"] ?? ("HTTP " + (int)response.StatusCode); if (error == "session_displaced") SessionDisplaced?.Invoke(); throw new InvalidOperationException(error == "user_home_limit" ? "Jumlah rumah CH sudah mencapai batas. Lepaskan salah satu rumah sebelum menambah CH baru." : error); }
          return result;
        }
      }
    }
    public async Task Login(string server, string username, string password, bool remember) { SetBase(server); var result = await Call("/v1/auth/login", "POST", new { username, password }); await AcceptSession(result,remember); }
    /// <summary>
    /// Installs the new tokens, then checks them with /v1/me; if that fails the tokens are cleared
    /// and the error rethrown. Then session.bin is written or deleted to match remember.
    /// </summary>
    public async Task AcceptSession(JObject result,bool remember) { SessionVersion++;readRetryAt=DateTime.MinValue; rememberSession = remember; Token = (string)result["token"]; RefreshToken = (string)result["refreshToken"]; if (string.IsNullOrWhiteSpace(Token)) throw new InvalidOperationException("Token login tidak tersedia."); try{var me=await Call("/v1/me"); User = (JObject)me["user"];}catch{Token=RefreshToken=null;throw;} if (rememberSession) Save(); else ClearSaved(); }
    /// <summary>
    /// Goes straight to Request with retry false, so a 401 on refresh cannot recurse, and skips the
    /// read-table clearing done for writes.
    /// </summary>
    public async Task Renew() { if (RefreshToken == null) throw new InvalidOperationException("Sesi berakhir. Masuk kembali."); var result = await Request("/v1/auth/token/refresh", "POST", new { refreshToken = RefreshToken }, false); Token = (string)result["accessToken"]; RefreshToken = (string)result["refreshToken"]; if (rememberSession) Save(); }
    /// <summary>
    /// Restores without network: takes the refresh token from session.bin only if its saved server
    /// equals origin. Token stays null, so the first call carries no Authorization header and a 401
    /// then takes the refresh path.
    /// </summary>
    internal bool RestoreOffline(JObject account,string origin){
      if(account==null||string.IsNullOrEmpty((string)account["id"]))return false;
      string file=Path.Combine(DataDirectory,"session.bin");if(!File.Exists(file))return false;
      var value=JObject.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser)));
      if((string)value["server"]!=origin)return false;SetBase(origin);SessionVersion++;rememberSession=true;RefreshToken=(string)value["refreshToken"];Token=null;User=(JObject)account.DeepClone();return true;
    }
    /// <summary>
    /// Unreadable or unprotectable files throw. The refresh goes through Call, but its /v1/auth/
    /// path excludes the 401 retry; session.bin is rewritten with the new refresh token.
    /// </summary>
    public async Task<bool> Restore() { string file = Path.Combine(DataDirectory, "session.bin"); if (!File.Exists(file)) return false; var value = JObject.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))); SetBase((string)value["server"]);SessionVersion++;rememberSession=true; var result = await Call("/v1/auth/token/refresh", "POST", new { refreshToken = (string)value["refreshToken"] }); Token = (string)result["accessToken"]; RefreshToken = (string)result["refreshToken"]; var me = await Call("/v1/me"); User = (JObject)me["user"]; Save(); return true; }
    /// <summary>
    /// Only server and refresh token are stored, encrypted with DPAPI for the current Windows user;
    /// the access token is never written.
    /// </summary>
    void Save() { Directory.CreateDirectory(DataDirectory); var plain = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new { server = BaseUrl, refreshToken = RefreshToken })); File.WriteAllBytes(Path.Combine(DataDirectory, "session.bin"), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
    public void ClearSaved() { string file = Path.Combine(DataDirectory, "session.bin"); if (File.Exists(file)) File.Delete(file); }
    /// <summary>
    /// Local state and the saved file are cleared in finally, even when the server logout call
    /// fails.
    /// </summary>
    public async Task Logout() { try { if (RefreshToken != null) await Call("/v1/auth/logout", "POST", new { refreshToken = RefreshToken }); } finally { SessionVersion++;Token = RefreshToken = null; User = null; ClearSaved(); } }
    /// <summary>
    /// Bumps the version only when the user id changes; going from no user to a user counts as a
    /// change.
    /// </summary>
    public void SetUser(JObject user) { if((string)User?["id"]!=(string)user?["id"]){SessionVersion++;readRetryAt=DateTime.MinValue;}User = user; }
    /// <summary>
    /// Absolute URLs pass if https on any host, or http on loopback matching BaseUrl, with no user
    /// info; "/v1/..." paths get BaseUrl prefixed, e.g. "/v1/avatars/a.png"; anything else gives
    /// null.
    /// </summary>
    public string MediaUrl(string value) { if (string.IsNullOrWhiteSpace(value)) return null; Uri uri; if (Uri.TryCreate(value, UriKind.Absolute, out uri)) return ((uri.Scheme == "https" || (uri.Scheme == "http" && uri.IsLoopback && uri.GetLeftPart(UriPartial.Authority) == BaseUrl)) && string.IsNullOrEmpty(uri.UserInfo)) ? uri.AbsoluteUri : null; return value.StartsWith("/v1/", StringComparison.Ordinal) ? BaseUrl + value : null; }
    internal string MediaCacheScope { get { return BaseUrl + "|" + SessionVersion; } }
    public Task<BitmapImage> LoadImage(string value) { return LoadImage(value, 1280); }
    public Task<BitmapImage> LoadAvatar(string value) { return LoadImage(value, 256); }
    /// <summary>
    /// Returns only bytes stored by an earlier LoadImageCore; it never downloads.
    /// </summary>
    internal Task<byte[]> LoadAvatarAnimation(string url){lock(avatarAnimations)return Task.FromResult(avatarAnimations.TryGetValue(MediaCacheScope+"|"+MediaUrl(url),out byte[] bytes)?bytes:null);}
    /// <summary>
    /// The key includes scope and width, so 256 and 1280 decodes cache apart; the retry key adds
    /// Token. At 64 entries the first enumerated key is dropped. After success, memory is estimated
    /// as width×height×4 (a 1280×1280 image is 6,553,600 bytes) and other entries are dropped until
    /// it is at most 32 MiB; if this image alone exceeds that, its own entry goes but it is still
    /// returned. Failures remove the entry and are recorded before rethrowing.
    /// </summary>
    async Task<BitmapImage> LoadImage(string value, int decodeWidth) { var url = MediaUrl(value); if (url == null) return null; var key=MediaCacheScope+"|"+url+"|"+decodeWidth; var retryKey=key+"|"+Token;Task<BitmapImage> pending;lock(imageCache){if(!imageLoadRetry.Allowed(retryKey,DateTime.UtcNow))return null;if(!imageCache.TryGetValue(key,out pending)){if(imageCache.Count>=64)imageCache.Remove(imageCache.First().Key);pending=LoadImageCore(url,decodeWidth,MediaCacheScope);imageCache[key]=pending;}}try{var image=await pending;lock(imageCache){imageLoadRetry.Succeeded(retryKey);long cached=imageCache.Values.Where(t=>t.Status==TaskStatus.RanToCompletion&&t.Result!=null).Sum(t=>(long)t.Result.PixelWidth*t.Result.PixelHeight*4);while(cached>32L*1024*1024&&imageCache.Count>1){var oldest=imageCache.Keys.First(k=>k!=key);var remove=imageCache[oldest];if(remove.Status==TaskStatus.RanToCompletion&&remove.Result!=null)cached-=(long)remove.Result.PixelWidth*remove.Result.PixelHeight*4;imageCache.Remove(oldest);}if(cached>32L*1024*1024)imageCache.Remove(key);}return image;}catch(Exception e){lock(imageCache){imageCache.Remove(key);imageLoadRetry.Failed(retryKey,e,DateTime.UtcNow);}throw;} }
    /// <summary>
    /// GIFs under /v1/avatars/ are validated and their raw bytes kept (up to 32 entries). Decoding
    /// runs off the calling thread; OnLoad reads the stream before it is disposed and Freeze lets
    /// the image cross threads.
    /// </summary>
    async Task<BitmapImage> LoadImageCore(string value, int decodeWidth,string scope) { var bytes=await LoadMedia(value); if(bytes==null)return null;if(AvatarGif.IsGif(bytes)&&new Uri(value).AbsolutePath.StartsWith("/v1/avatars/",StringComparison.Ordinal)){AvatarGif.Validate(bytes);lock(avatarAnimations){if(avatarAnimations.Count>=32)avatarAnimations.Remove(avatarAnimations.Keys.First());avatarAnimations[scope+"|"+value]=bytes;}} return await Task.Run(() => { using (var stream = new MemoryStream(WebpImage.Decode(bytes))) { var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = decodeWidth; image.StreamSource = stream; image.EndInit(); image.Freeze(); return image; } }); }
    /// <summary>
    /// The bearer token goes only to BaseUrl /v1/ URLs. A 401 on the first attempt renews and loops
    /// once; a session change at any step throws. Size is checked against Content-Length and again
    /// while streaming, so with the default 8388608 bytes exactly 8 MiB passes and one byte more
    /// throws.
    /// </summary>
    internal async Task<byte[]> LoadMedia(string value,int maximumBytes=8388608) {var url=MediaUrl(value);if(url==null)return null;var uri=new Uri(url);bool local=uri.GetLeftPart(UriPartial.Authority)==BaseUrl&&uri.AbsolutePath.StartsWith("/v1/",StringComparison.Ordinal);var requestedSession=SessionVersion;await mediaDownloads.WaitAsync();try{for(int attempt=0;attempt<2;attempt++){if(requestedSession!=SessionVersion)throw new InvalidOperationException("Sesi akun berubah.");string requestedToken=Token;using(var request=new HttpRequestMessage(HttpMethod.Get,uri)){if(local&&Token!=null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Token);using(var response=await mediaHttp.SendAsync(request,HttpCompletionOption.ResponseHeadersRead)){if(requestedSession!=SessionVersion)throw new InvalidOperationException("Sesi akun berubah.");if(local&&response.StatusCode==HttpStatusCode.Unauthorized&&attempt==0&&RefreshToken!=null){await refreshLock.WaitAsync();try{if(requestedSession!=SessionVersion)throw new InvalidOperationException("Sesi akun berubah.");if(Token==requestedToken)await Renew();}finally{refreshLock.Release();}continue;}if(!response.IsSuccessStatusCode)throw new InvalidOperationException("media_http_"+(int)response.StatusCode);var length=response.Content.Headers.ContentLength;if(length>maximumBytes)throw new InvalidOperationException("Media terlalu besar.");using(var input=await response.Content.ReadAsStreamAsync())using(var memory=new MemoryStream()){var chunk=new byte[16384];int read;while((read=await input.ReadAsync(chunk,0,chunk.Length))>0){if(memory.Length+read>maximumBytes)throw new InvalidOperationException("Media terlalu besar.");memory.Write(chunk,0,read);}memory.Position=0;return memory.ToArray();}}}}throw new InvalidOperationException("Media belum tersedia.");}finally{mediaDownloads.Release();} }
    /// <summary>
    /// One client per traffic class (API, presence, media): compressed responses are unpacked,
    /// no cookies are kept (the bearer token is the only credential) and pooled connections are
    /// renewed every 5 minutes so a changed server address is picked up.
    /// </summary>
    static HttpClient NewHttp() { return new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All, UseCookies = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5), ConnectTimeout = TimeSpan.FromSeconds(15) }); }
    /// <summary>
    /// Disposes the three clients and empties the image cache; image tasks already returned stay
    /// with their callers.
    /// </summary>
    public void Dispose() { http.Dispose(); presenceHttp.Dispose(); mediaHttp.Dispose(); lock (imageCache) imageCache.Clear(); }
  }
  }
