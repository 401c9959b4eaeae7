/*
 * A Windows Forms tray companion that reads live telemetry frames on a 100 ms timer, records them
 * through LocalSessionRecorder, and shows them in a dashboard window, a status label and a JSON
 * snapshot file. A PC is paired through a raldabex-kc link, which arrives on the command line or
 * over a named pipe. The link's ticket is exchanged for a device token, which is stored in
 * association.json. VerifyMemberAccess turns that token into a time-limited authorization window
 * that AccessAllowed reads. The dashboard, HUD, live relay, history upload, graph upload, library
 * script and result sync all check it first. Every periodic task starts from the timer tick and is
 * throttled by its own timestamp and busy flag, so overlapping fire-and-forget calls do not stack
 * up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Raldabex;

/// <summary>
/// Main form, kept hidden in the tray most of the time; it owns the pairing, the recorder and every
/// background sync started by the timer.
/// </summary>
sealed class Companion:Form{
 [DllImport("user32.dll")]static extern bool SetForegroundWindow(IntPtr hWnd);
 [DllImport("user32.dll")]static extern bool ShowWindow(IntPtr hWnd,int nCmdShow);
 /// <summary>
 /// The three busy flags keep the timer from starting a second live relay, history upload or
 /// library run while one is still pending; graphStatePathLoaded records which graph index file is
 /// currently held in mobileUploadedGraphs.
 /// </summary>
 private bool relayBusy,historyBusy,librarySyncBusy;private string? graphStatePathLoaded;readonly Label status=new(){AutoSize=false,Left=25,Top=150,Width=560,Height=145,ForeColor=Color.White};readonly string? initialLink;
 private readonly bool startMinimized;
 /// <summary>
 /// Access needs both a still-valid pairing and a successful check within TransientGrace; for
 /// example, a check confirmed at 12:00 keeps access until 12:10 unless a later check revokes or
 /// renews it.
 /// </summary>
 private bool allowClose,accessCheckRunning;private static readonly TimeSpan TransientGrace=TimeSpan.FromMinutes(10);private bool AccessAllowed=>ValidPair(pairing)&&DateTimeOffset.UtcNow<authorizedUntil;
 /// <summary>
 /// Keeps an unexpired authorization untouched so a network blip does not close the dashboard, and
 /// revokes it only when no valid window is left.
 /// </summary>
 private void TemporaryCheckFailure(string reason){
  if(AccessAllowed){syncNote="Discord : connexion temporairement instable, validation recente conservee (max 1 h). "+reason;return;}
  authorizedUntil=DateTimeOffset.MinValue;syncNote="Discord : verification impossible ; dashboard suspendu. "+reason;
 }
 /// <summary>
 /// Asks the gateway whether the paired device still holds the member role, and sets
 /// authorizedUntil and syncNote from the answer; the timer calls it every tick without awaiting
 /// it.
 /// </summary>
 private async Task VerifyMemberAccess(){
  // Checks run at most every 5 minutes while access is granted and every 45 seconds while it is
  // not, so a refused user is retried sooner.
  TimeSpan minimumAge=AccessAllowed?TimeSpan.FromMinutes(5):TimeSpan.FromSeconds(45);
  // accessChecked is stamped before the request, so a failing or slow check also waits out the
  // interval instead of firing again on the next 100 ms tick.
  if(accessCheckRunning||DateTimeOffset.UtcNow-accessChecked<minimumAge)return;
  accessCheckRunning=true;accessChecked=DateTimeOffset.UtcNow;
  try{
  if(!ValidPair(pairing)){authorizedUntil=DateTimeOffset.MinValue;syncNote="Liaison PC absente ou expiree";return;}
   using HttpRequestMessage req=new(HttpMethod.Get,"https://telemetry-gateway.example/api/device/access");
   req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",pairing!.deviceToken);
   using var res=await http.SendAsync(req);
   // A 401 or 403 is treated as a definite refusal and ends access at once, without the grace that
   // transient failures get.
   if(res.StatusCode==HttpStatusCode.Unauthorized||res.StatusCode==HttpStatusCode.Forbidden){authorizedUntil=DateTimeOffset.MinValue;syncNote="Acces refuse par Discord KC ("+(int)res.StatusCode+") — reconnecte ton PC ou verifie ton role Membre";return;}
   if(!res.IsSuccessStatusCode){TemporaryCheckFailure("HTTP "+(int)res.StatusCode);return;}
   var body=await res.Content.ReadFromJsonAsync<JsonElement>();
   if(body.ValueKind!=JsonValueKind.Object){authorizedUntil=DateTimeOffset.MinValue;syncNote="Réponse KC invalide : aucune preuve de rôle";return;}
   // Each flag depends on the one before it, so all four must hold: authorized true, roleVerified
   // true, requiredRoleId equal to the fixed id string, and a non-blank discordId. A non-string
   // requiredRoleId makes GetString throw, which reaches the final catch and counts as a temporary
   // failure.
   bool ok=body.TryGetProperty("authorized",out var auth)&&auth.ValueKind==JsonValueKind.True;
   bool roleOk=ok&&body.TryGetProperty("roleVerified",out var role)&&role.ValueKind==JsonValueKind.True;
   bool roleIdOk=roleOk&&body.TryGetProperty("requiredRoleId",out var rid)&&rid.GetString()=="1372915475327090710";
   bool hasDiscord=roleIdOk&&body.TryGetProperty("discordId",out var did)&&!string.IsNullOrWhiteSpace(did.GetString());
   if(!ok||!roleOk||!roleIdOk||!hasDiscord){authorizedUntil=DateTimeOffset.MinValue;syncNote="Discord KC : preuve du role Membre absente, acces refuse";return;}
   // The server expiry is written back only when it is later than the stored one, so the saved
   // pairing can be extended but never shortened. The write goes to a .tmp file that then replaces
   // association.json.
   if(body.TryGetProperty("expiresAt",out var exp)&&exp.ValueKind==JsonValueKind.String&&DateTimeOffset.TryParse(exp.GetString(),out var serverExpiry)&&serverExpiry>DateTimeOffset.UtcNow&&pairing!=null&&serverExpiry>DateTimeOffset.Parse(pairing.expiresAt)){pairing=pairing with{expiresAt=serverExpiry.ToString("O")};string p=Path.Combine(folder,"association.json");File.WriteAllText(p+".tmp",JsonSerializer.Serialize(pairing));File.Move(p+".tmp",p,true);}
   // A successful check grants a fresh 10-minute window, which the 5-minute recheck normally
   // renews before it runs out.
   authorizedUntil=DateTimeOffset.UtcNow.Add(TransientGrace);syncNote="Role Membre confirme par Discord KC";
  }catch(HttpRequestException){
   // Network, timeout, parse and any other errors all go through TemporaryCheckFailure, so an
   // existing window survives them.
   TemporaryCheckFailure("Connexion reseau");
  }catch(TaskCanceledException){
   TemporaryCheckFailure("Delai de reponse depasse");
  }catch(JsonException){
   TemporaryCheckFailure("Reponse serveur illisible");
  }catch(Exception){
   TemporaryCheckFailure("Erreur temporaire de verification");
  }finally{accessCheckRunning=false;}
 }
 /// <summary>
 /// The timer drives all periodic work. The shared HttpClient has a 20 s default timeout that
 /// per-request tokens shorten. points holds an in-memory fallback of samples per track/car key for
 /// result matching.
 /// </summary>
 readonly System.Windows.Forms.Timer timer=new(){Interval=100};readonly HttpClient http=new(){Timeout=TimeSpan.FromSeconds(20)};readonly CancellationTokenSource pipeCts=new();NotifyIcon? tray;Pairing? pairing;bool busy;int ticks;DashboardWindow? dashboard;private AcFrame? lastFrame;
 /// <summary>
 /// All files this form writes live in one folder under LocalApplicationData; uploaded holds result
 /// ids already sent during this run and is cleared on re-pairing and unlinking.
 /// </summary>
 private DateTimeOffset lastLiveFile=DateTimeOffset.MinValue,lastUploadCheck=DateTimeOffset.MinValue,lastStatusUpdate=DateTimeOffset.MinValue,lastCaptureDiagnostic=DateTimeOffset.MinValue,lastMobileRelay=DateTimeOffset.MinValue,lastMobileHistory=DateTimeOffset.MinValue,lastLibrarySync=DateTimeOffset.MinValue;private string lastCaptureReason="";readonly string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BravaVo","Raldabex");readonly Dictionary<string,List<Point>> points=new();readonly HashSet<string> uploaded=new();
 /// <summary>
 /// Maps a session id to the marker "SampleCount:EndedAtMs" last confirmed by the server; it is
 /// kept only in memory, so after a restart every session is offered again.
 /// </summary>
 private readonly Dictionary<string,string> mobileUploadedVersions=new();
 /// <summary>
 /// Same marker per session for graph uploads, but persisted to a per-token file by
 /// SaveGraphSyncState, so graphs are not re-sent after a restart.
 /// </summary>
 private readonly Dictionary<string,string> mobileUploadedGraphs=new();
 private DateTimeOffset accessChecked=DateTimeOffset.MinValue,authorizedUntil=DateTimeOffset.MinValue;private string syncNote="";
 readonly Button connect=new(){Text="Associer automatiquement mon PC",Left=24,Top=24,Width=300,Height=48,BackColor=Color.DarkOrange,ForeColor=Color.Black},unlink=new(){Text="Retirer la liaison PC",Left=340,Top=24,Width=245,Height=48,BackColor=Color.FromArgb(47,48,52),ForeColor=Color.White},dashboardButton=new(){Text="OUVRIR LE DASHBOARD LOCAL  —  PLEIN ECRAN / COMPACT",Left=24,Top=83,Width=561,Height=45,BackColor=Color.FromArgb(36,36,40),ForeColor=Color.DarkOrange};
 readonly LocalSessionRecorder recorder=new();DateTimeOffset lastLiveIssueLog=DateTimeOffset.MinValue;
 /// <summary>
 /// Builds the window and tray menu, registers the link protocol, restores a saved pairing and
 /// wires the timer; the Shown handler starts the timer after any start-up link is handled.
 /// </summary>
 public Companion(string? link,bool minimized=false){initialLink=link;startMinimized=minimized;Text="RALDABEX.APPS · FENLERO CARTEL · Compagnon Windows";ClientSize=new(610,330);MinimumSize=new(610,365);BackColor=Color.FromArgb(16,16,18);ForeColor=Color.White;Controls.Add(connect);Controls.Add(unlink);Controls.Add(dashboardButton);Controls.Add(status);
  tray=new NotifyIcon{Icon=SystemIcons.Application,Text="RALDABEX.APPS · KC Compagnon",Visible=true};var menu=new ContextMenuStrip();
  menu.Items.Add("Ouvrir RALDABEX Compagnon",null,(_,_)=>ShowWindow());
  menu.Items.Add("HUD transparent IN-GAME (ouvrir)",null,(_,_)=>{if(AccessAllowed)OpenHudOnly();});
  menu.Items.Add("FERMER LE HUD (Ctrl+Maj+F9)",null,(_,_)=>CloseHudOnly());
  menu.Items.Add("FERMER LE DASHBOARD LOCAL",null,(_,_)=>CloseDashboardOnly());
  menu.Items.Add("Modifier / verrouiller le HUD",null,(_,_)=>{if(!AccessAllowed)return;if(dashboard==null||dashboard.IsDisposed)OpenDashboard();dashboard?.ToggleHudEditing();});
  menu.Items.Add("Quitter le compagnon",null,(_,_)=>{allowClose=true;Close();});tray.ContextMenuStrip=menu;
  tray.DoubleClick+=(_,_)=>ShowWindow();connect.Click+=(_,_)=>OpenDesktop();dashboardButton.Click+=(_,_)=>OpenDashboard();unlink.Click+=async(_,_)=>await Unlink();
  // Registers the raldabex-kc URL scheme under the current user, so opening such a link starts
  // this executable with the link as its quoted argument; failure only changes the status text.
  Directory.CreateDirectory(folder);try{using var key=Registry.CurrentUser.CreateSubKey(@"Software\Classes\raldabex-kc");key?.SetValue("","RALDABEX FENLERO CARTEL pairing");key?.SetValue("URL Protocol","");using var command=Registry.CurrentUser.CreateSubKey(@"Software\Classes\raldabex-kc\shell\open\command");command?.SetValue("","\""+(Environment.ProcessPath??Application.ExecutablePath)+"\" \"%1\"");}catch{status.Text="Impossible d'inscrire la liaison automatique Windows. Vérifie ton compte Windows.";}
  // A saved pairing that is unreadable, invalid or already expired is dropped, leaving the
  // companion in local-only mode.
  var statePath=Path.Combine(folder,"association.json");if(File.Exists(statePath)){try{pairing=JsonSerializer.Deserialize<Pairing>(File.ReadAllText(statePath));if(!ValidPair(pairing))pairing=null;}catch{pairing=null;}}
  status.Text="RALDABEX.APPS 6.4.6 - Capture locale disponible. HUD et données officielles réservés au rôle Discord Membre.";
  // Each tick starts an access check, disables the dashboard button and closes any open dashboard
  // once access lapses, then reads a frame; a capture exception is shown and written to the
  // diagnostic file instead of stopping the timer.
  timer.Tick+=async(_,_)=>{ticks++;_=VerifyMemberAccess();dashboardButton.Enabled=AccessAllowed;if(!AccessAllowed&&dashboard!=null&&!dashboard.IsDisposed){dashboard.Close();dashboard=null;}try{ReadAcSharedMemory();}catch(Exception ex){string message="Capture Assetto impossible : "+ex.GetType().Name;status.Text=message;WriteCaptureDiagnostic(false,message);}
   // Private history is pushed at most every 10 seconds, and the library script is started at most
   // every 3 minutes, each only when its busy flag is clear.
   var now=DateTimeOffset.UtcNow;if(AccessAllowed&&pairing!=null&&!historyBusy&&now-lastMobileHistory>=TimeSpan.FromSeconds(10)){lastMobileHistory=now;_=SendPrivateHistoryAsync();}
   if(AccessAllowed&&pairing!=null&&!librarySyncBusy&&now-lastLibrarySync>=TimeSpan.FromMinutes(3)){lastLibrarySync=now;_=SyncMobileLibraryAsync();}
   // Tick handlers are async, so a new tick can arrive while SyncTick is still awaiting; busy
   // makes those ticks skip the sync instead of running it twice.
   if(busy)return;busy=true;try{await SyncTick();}catch(Exception ex){syncNote="Synchronisation KC en attente : "+ex.GetType().Name;}finally{busy=false;}};
  // Starts the named-pipe listener first so later launches can hand over links; "DASH", "HUD" and
  // "SHOW" are commands, and any other start-up argument is treated as a pairing link.
  Shown+=async(_,_)=>{_=ListenForLinks(pipeCts.Token);
   if(startMinimized){ShowInTaskbar=false;Hide();}
   // Awaits the access check before deciding, so a command launch opens the dashboard or HUD only
   // with confirmed access and otherwise shows the main window.
   if(initialLink=="DASH"||initialLink=="HUD"){await VerifyMemberAccess();if(AccessAllowed){if(initialLink=="HUD")OpenHudOnly();else OpenDashboard();ShowInTaskbar=false;Hide();}else ShowWindow();}
   else if(initialLink!=null&&initialLink!="SHOW")await AcceptLink(initialLink);
   timer.Start();};}
 /// <summary>
 /// Tries, in order, to restore an already running RALDABEX.APPS window (9 asks Windows to restore
 /// it), then to launch the executable beside this one, then to open the gateway site in the
 /// default browser.
 /// </summary>
 void OpenDesktop(){
  status.Text="Retourne dans RALDABEX.APPS → Connexion PC → ASSOCIER MON PC AUTOMATIQUEMENT.\nLa liaison ouvrira ce compagnon sans étape supplémentaire.";
  try{foreach(var process in Process.GetProcessesByName("RALDABEX.APPS")){if(process.MainWindowHandle!=IntPtr.Zero){ShowWindow(process.MainWindowHandle,9);SetForegroundWindow(process.MainWindowHandle);return;}}
   string local=Path.Combine(AppContext.BaseDirectory,"RALDABEX.APPS.exe");if(File.Exists(local)){Process.Start(new ProcessStartInfo(local){UseShellExecute=true,WorkingDirectory=AppContext.BaseDirectory});return;}}catch{}
  try{Process.Start(new ProcessStartInfo("https://telemetry-gateway.example"){UseShellExecute=true});}catch{status.Text="Ouvre RALDABEX.APPS puis choisis Connexion PC.";}
 }
 /// <summary>
 /// Parameterless overload that brings this form back from the tray; it is distinct from the
 /// two-argument Win32 import.
 /// </summary>
 void ShowWindow(){ShowInTaskbar=true;Show();WindowState=FormWindowState.Normal;Activate();}
 void CloseHudOnly(){if(dashboard!=null&&!dashboard.IsDisposed)dashboard.CloseHud();}void CloseDashboardOnly(){if(dashboard!=null&&!dashboard.IsDisposed){dashboard.Close();dashboard=null;}}
 /// <summary>
 /// The dashboard is created and then hidden, so only the HUD stays on screen; OpenDashboard's
 /// access check still applies.
 /// </summary>
 void OpenHudOnly(){OpenDashboard();dashboard?.OpenHud();if(dashboard!=null&&!dashboard.IsDisposed)dashboard.Hide();}
 /// <summary>
 /// Creates the dashboard on demand and clears the field when it closes, then pushes the last frame
 /// so the window is not blank until the next tick.
 /// </summary>
 void OpenDashboard(){if(!AccessAllowed){status.Text="Accès RALDABEX.APPS refusé : rôle Membre KC et liaison Discord valide requis.";return;}if(dashboard==null||dashboard.IsDisposed){dashboard=new DashboardWindow(recorder);dashboard.FormClosed+=(_,_)=>dashboard=null;}if(!dashboard.Visible)dashboard.Show();if(lastFrame!=null)dashboard.UpdateFrame(lastFrame);dashboard.BringToFront();dashboard.Activate();}
 /// <summary>
 /// A user close only hides the form to the tray; allowClose is set by the tray Quit item and the
 /// update command so those can really exit.
 /// </summary>
 protected override void OnFormClosing(FormClosingEventArgs e){if(!allowClose&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;ShowInTaskbar=false;Hide();return;}base.OnFormClosing(e);}
 /// <summary>
 /// Accepts one client at a time on the pipe, reads a single line and drops lines over 300
 /// characters. Work is marshalled to the UI thread with BeginInvoke, and errors other than
 /// cancellation pause 500 ms before listening again.
 /// </summary>
 async Task ListenForLinks(CancellationToken cancel){while(!cancel.IsCancellationRequested){try{using var pipe=new NamedPipeServerStream("kc-raldabex-pair",PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);await pipe.WaitForConnectionAsync(cancel);using var reader=new StreamReader(pipe,Encoding.UTF8);var link=await reader.ReadLineAsync(cancel);if(link?.Length>300)continue;if(!IsDisposed&&IsHandleCreated)BeginInvoke(new Action(async()=>{
  // Commands from other instances: EXIT_FOR_UPDATE really closes the form, and CLOSE_HUD and
  // CLOSE_DASH close windows without any access check.
  if(link=="EXIT_FOR_UPDATE"){allowClose=true;Close();return;}
  if(link=="CLOSE_HUD"){CloseHudOnly();return;}
  if(link=="CLOSE_DASH"){CloseDashboardOnly();return;}
  // DASH and HUD open windows only with access; without it the main window is shown so the status
  // text explains why.
  if(link=="DASH"||link=="HUD"){if(!AccessAllowed){ShowWindow();return;}if(link=="HUD")OpenHudOnly();else OpenDashboard();return;}
  ShowWindow();if(link!="SHOW")await AcceptLink(link!);}));}catch(OperationCanceledException){break;}catch{if(cancel.IsCancellationRequested)break;await Task.Delay(500,cancel).ConfigureAwait(false);}}}
 /// <summary>
 /// The pairing must point at the gateway host over https with no user info and a root path, carry
 /// a 43-character token from the letter, digit, underscore and hyphen set, and have an expiresAt
 /// that parses to a future time.
 /// </summary>
 static bool ValidPair(Pairing? p)=>p!=null&&Uri.TryCreate(p.apiUrl,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.Host.Equals(new Uri("https://telemetry-gateway.example").Host,StringComparison.OrdinalIgnoreCase)&&string.IsNullOrEmpty(u.UserInfo)&&u.AbsolutePath=="/"&&Regex.IsMatch(p.deviceToken??"","^[A-Za-z0-9_-]{43}$")&&DateTimeOffset.TryParse(p.expiresAt,out var exp)&&exp>DateTimeOffset.UtcNow;
 async Task AcceptLink(string link){if(!Uri.TryCreate(link,UriKind.Absolute,out var url)||url.Scheme!="raldabex-kc"||url.Host!="pair"||url.AbsolutePath!="/"||!Regex.IsMatch(url.Query,"^\\?ticket=[A-Za-z0-9_-]{43}$")){status.Text="Lien d'association invalide. Utilise uniquement le bouton depuis RALDABEX.APPS.";return;}var ticket=url.Query[8..];connect.Enabled=false;try{using var resp=await http.PostAsJsonAsync("https://telemetry-gateway.example/api/device/activate",new{ticket});if(!resp.IsSuccessStatusCode)throw new Exception("Association refusée ("+(int)resp.StatusCode+"). Actualise Discord/Steam puis recommence depuis RALDABEX.APPS.");var answer=await resp.Content.ReadFromJsonAsync<Pairing>(new JsonSerializerOptions{PropertyNameCaseInsensitive=true});if(!ValidPair(answer))throw new Exception("Réponse d'association non valide.");pairing=answer;uploaded.Clear();accessChecked=DateTimeOffset.MinValue;var statePath=Path.Combine(folder,"association.json");File.WriteAllText(statePath+".tmp",JsonSerializer.Serialize(answer));File.Move(statePath+".tmp",statePath,true);await VerifyMemberAccess();
status.Text=AccessAllowed?"PC associé et rôle Membre KC confirmé. Dashboard local disponible.":"PC associé, mais rôle Membre non confirmé : "+syncNote;
 }catch(Exception ex){status.Text=ex.Message;}finally{connect.Enabled=true;}}
 /// <summary>
 /// The revoke request is best effort and its result is ignored. Clearing pairing alone makes
 /// AccessAllowed false at once, because ValidPair(null) fails.
 /// </summary>
 async Task Unlink(){if(pairing!=null){
   try{using var request=new HttpRequestMessage(HttpMethod.Post,"https://telemetry-gateway.example/api/device/revoke");request.Content=JsonContent.Create(new{});request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",pairing.deviceToken);await http.SendAsync(request);}catch{}}pairing=null;uploaded.Clear();try{File.Delete(Path.Combine(folder,"association.json"));}catch{}status.Text="Liaison PC supprimée. Pour Steam, utilise Déconnecter Steam dans RALDABEX.APPS.";}
 /// <summary>
 /// Normalises names to lowercase letters and digits; for example, ("My Track 2", "Car-A") gives
 /// "mytrack2\ncara", so spacing and punctuation differences still match.
 /// </summary>
 static string Key(string track,string car)=>new string(track.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray())+"\n"+new string(car.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
 /// <summary>
 /// Collects recorded samples for a server result by scanning up to 500 saved sessions with the
 /// same track/car key, then keeping lines whose timestamp falls inside the result's start and end
 /// milliseconds.
 /// </summary>
 List<Point> MatchSavedSamples(ServerResult r){
  var found=new List<Point>();
  // Inverted windows and windows longer than 24 h (86,400,000 ms) return an empty list, which
  // makes SyncTick try its in-memory fallback.
  if(r.ended<=r.started||r.ended-r.started>86_400_000)return found;
  // The server track may carry extra parts after '|', and only the part before it is compared.
  string target=Key(r.track.Split('|')[0],r.car);var options=new JsonSerializerOptions{PropertyNameCaseInsensitive=true};
  try{
   foreach(var record in recorder.History(500)){
    if(Key(record.Track,record.Car)!=target)continue;
    // A session is read when it overlaps the result window with 10 s of slack on each side;
    // samples are still filtered strictly by the exact window below.
    if(record.StartedAt.ToUnixTimeMilliseconds()>r.ended+10_000||record.EndedAt.ToUnixTimeMilliseconds()<r.started-10_000)continue;
    string file=Path.Combine(recorder.DirectoryPath,record.Id+".samples.jsonl");
    if(!File.Exists(file))continue;
    foreach(string line in File.ReadLines(file)){
     // Lines over 2048 characters and lines that fail to parse are skipped; an IO or access error
     // stops the scan and returns what was found so far.
     if(line.Length>2048)continue;
     try{
      var point=JsonSerializer.Deserialize<LocalTelemetryPoint>(line,options);if(point==null)continue;
      if(!DateTimeOffset.TryParse(point.Timestamp,out var time))continue;
      long stamp=time.ToUnixTimeMilliseconds();if(stamp<r.started||stamp>r.ended)continue;
      // Collection stops at 15,000 points; both loops check the cap so the outer scan also ends.
      found.Add(new Point(point.Timestamp,point.SpeedKmh,point.Rpm,point.Gear,point.Throttle,point.Brake,point.Steering,point.Fuel));
      if(found.Count>=15_000)break;
     }catch(JsonException)
      {
      }
    }
    if(found.Count>=15_000)break;
   }
  }catch(IOException)
   {
   }catch(UnauthorizedAccessException)
   {
   }
  return found;
 }
 /// <summary>
 /// Writes capture state to telemetry-state.json through a .tmp file; IO and permission errors are
 /// ignored.
 /// </summary>
 void WriteCaptureDiagnostic(bool capturing,string reason)
 {
   var now=DateTimeOffset.UtcNow;
   // A repeated reason is written at most every 3 seconds, while a changed reason is written at
   // once.
   if(now-lastCaptureDiagnostic<TimeSpan.FromSeconds(3)&&reason==lastCaptureReason)return;
   lastCaptureDiagnostic=now;lastCaptureReason=reason;
   try{
    var state=new{updatedAt=now.ToString("O"),capturing,reason,assettoCorsaDetected=Process.GetProcessesByName("acs").Length>0,authorized=AccessAllowed,sessionDirectory=recorder.DirectoryPath,currentCar=recorder.Current?.Car??"",currentTrack=recorder.Current?.Track??"",samples=recorder.Current?.SampleCount??0,kcServerName=recorder.Current?.KcServerName??"",completedLaps=recorder.Current?.CompletedLaps??0,recorderError=recorder.LastError};
    string path=Path.Combine(folder,"telemetry-state.json");File.WriteAllText(path+".tmp",JsonSerializer.Serialize(state));File.Move(path+".tmp",path,true);
   }catch(IOException){}catch(UnauthorizedAccessException){}
 }
 /// <summary>
 /// Uploads summaries of new or changed local sessions, then hands the same history to
 /// SendPersonalGraphsAsync.
 /// </summary>
 async Task SendPrivateHistoryAsync()
 {
   // Set before the first await, so the timer's historyBusy check already sees it on the next
   // tick.
   historyBusy=true;
   try{
    if(!AccessAllowed||pairing==null)return;
    // Read the history off the UI thread so live telemetry, tray and HUD remain fluid.
    var history=await Task.Run(()=>recorder.History(500));
    // A session is pending when it was never confirmed or its marker changed; for example, a
    // session that grew from 1200 to 1500 samples gets a new "1500:…" marker and is sent again. At
    // most 20 go per call.
    var pending=history.Where(x=>{string marker=x.SampleCount+":"+x.EndedAt.ToUnixTimeMilliseconds();return !mobileUploadedVersions.TryGetValue(x.Id,out var previous)||previous!=marker;}).Take(20).ToArray();
    if(pending.Length>0){
     // Only the last 60 lap times of each session are included to bound the payload.
     var sessions=pending.Select(x=>new{id=x.Id,started=x.StartedAt.ToString("O"),ended=x.EndedAt.ToString("O"),track=x.Track,car=x.Car,kcServerId=x.KcServerId,kcServerName=x.KcServerName,distanceKm=x.DistanceKm,durationSeconds=x.DurationSeconds,samples=x.SampleCount,peakSpeedKmh=x.PeakSpeedKmh,peakRpm=x.PeakRpm,observedLaps=x.ObservedLaps,cleanObservedLaps=x.CleanObservedLaps,completedLaps=x.CompletedLaps,bestLapMs=x.BestLapMs,lastLapMs=x.LastLapMs,trackLimitExcursions=x.TrackLimitExcursions,damageEvents=x.DamageEvents,xp=x.LocalCareerXp,lapTimes=x.LapTimes.TakeLast(60).Select(l=>new{n=l.Number,ms=l.TimeMs,limits=l.TrackLimitExcursions,damages=l.DamageEvents}).ToArray()}).ToArray();
     using var request=new HttpRequestMessage(HttpMethod.Post,"https://telemetry-gateway.example/api/device/local-sessions");
     request.Content=JsonContent.Create(new{sessions});request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",pairing.deviceToken);
     using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30));
     using var response=await http.SendAsync(request,timeout.Token);
     if(!response.IsSuccessStatusCode){syncNote="Historique Android : erreur HTTP "+(int)response.StatusCode;return;}
     var answer=await response.Content.ReadFromJsonAsync<JsonElement>(timeout.Token);
     // The server must return ok true and a count equal to the number sent; otherwise nothing is
     // marked and the whole batch is retried on a later tick.
     if(!answer.TryGetProperty("ok",out var ok)||ok.ValueKind!=JsonValueKind.True||!answer.TryGetProperty("count",out var saved)||saved.GetInt32()!=sessions.Length){syncNote="Historique Android : reponse incompletement confirmee";return;}
     // Markers are taken from the same records that were sent, so a session that changed during
     // the upload is picked up next time.
     foreach(var savedSession in pending)mobileUploadedVersions[savedSession.Id]=savedSession.SampleCount+":"+savedSession.EndedAt.ToUnixTimeMilliseconds();
     syncNote="Historique personnel synchronise vers Android : "+mobileUploadedVersions.Count+" sessions";
    }
    // Runs even when no summary was pending, because graphs can still be outstanding for sessions
    // confirmed earlier.
    await SendPersonalGraphsAsync(history);
   }catch(HttpRequestException){syncNote="Historique Android : Cloudflare indisponible";}catch(TaskCanceledException){syncNote="Historique Android : delai depasse";}catch(JsonException){syncNote="Historique Android : reponse serveur illisible";}catch(ObjectDisposedException){}finally{historyBusy=false;}
 }
 /// <summary>
 /// The index file name uses the first 20 hex characters of the token's SHA-256, so each pairing
 /// has its own index and the token itself never appears in the name.
 /// </summary>
 string? GraphSyncStateFile()
 {
   if(pairing==null)return null;
   byte[] digest=SHA256.HashData(Encoding.UTF8.GetBytes(pairing.deviceToken));
   return Path.Combine(folder,"mobile-graphs-"+Convert.ToHexString(digest)[..20]+".json");
 }
 /// <summary>
 /// Reloads the graph index only when the token-derived path changes, and keeps only entries whose
 /// key is 32 hex characters.
 /// </summary>
 void EnsureGraphSyncState()
 {
   string? path=GraphSyncStateFile();
   if(path==graphStatePathLoaded)return;
   mobileUploadedGraphs.Clear();graphStatePathLoaded=path;
   if(path==null||!File.Exists(path))return;
   try{var fromDisk=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(path));if(fromDisk!=null)foreach(var item in fromDisk)if(Regex.IsMatch(item.Key,"^[0-9a-f]{32}$",RegexOptions.IgnoreCase))mobileUploadedGraphs[item.Key]=item.Value;}
   catch(IOException){}catch(JsonException){}catch(UnauthorizedAccessException){}
 }
 void SaveGraphSyncState()
 {
   string? path=graphStatePathLoaded;if(path==null)return;
   try{string temp=path+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(mobileUploadedGraphs));File.Move(temp,path,true);}
   catch(IOException){}catch(UnauthorizedAccessException){}
 }
 /// <summary>
 /// Two passes over the file: the first counts non-blank lines, and the second keeps every
 /// stride-th line, aiming at about 1050 points.
 /// </summary>
 static (List<LocalTelemetryPoint> Points,int TotalSamples) ReadGraphSample(string file)
 {
   int total=0;
   foreach(string line in File.ReadLines(file))if(!string.IsNullOrWhiteSpace(line))total++;
   if(total<2)return(new List<LocalTelemetryPoint>(),total);
   int stride=Math.Max(1,(int)Math.Ceiling(total/1050.0));int index=0;LocalTelemetryPoint? last=null;
   var selected=new List<LocalTelemetryPoint>(1100);
   foreach(string line in File.ReadLines(file)){
    if(string.IsNullOrWhiteSpace(line))continue;
    try{
     var point=JsonSerializer.Deserialize<LocalTelemetryPoint>(line);
     if(point!=null){last=point;if(index%stride==0)selected.Add(point);}
    }catch(JsonException){}
    index++;
   }
   // The last parsed point is appended when it differs from the final kept one, so the curve
   // reaches the end of the session, unless the list already holds 1200 points.
   if(last!=null&&selected.Count>0&&selected[^1].Timestamp!=last.Timestamp&&selected.Count<1200)selected.Add(last);
   return(selected,total);
 }
 /// <summary>
 /// Sends down-sampled curves for up to 3 sessions. Each must have at least 2 samples, already have
 /// its summary confirmed in mobileUploadedVersions, not be the session currently recording, and
 /// have no matching graph marker yet.
 /// </summary>
 async Task SendPersonalGraphsAsync(IReadOnlyList<LocalSession> history)
 {
   if(!AccessAllowed||pairing==null)return;
   EnsureGraphSyncState();
   // The active session is skipped because its sample file is still growing.
   string? activeId=recorder.Current?.Id;
   // A bounded batch avoids saturating mobile or desktop uplinks after an old
   // archive becomes eligible. The compact index is updated only after the server
   // has confirmed the upload, allowing the next timer tick to retry.
   var pending=history.Where(s=>s.SampleCount>=2&&s.Id!=activeId&&mobileUploadedVersions.ContainsKey(s.Id)&&(!mobileUploadedGraphs.TryGetValue(s.Id,out var graphMarker)||graphMarker!=s.SampleCount+":"+s.EndedAt.ToUnixTimeMilliseconds())).Take(3).ToArray();
   foreach(var record in pending){
    if(!AccessAllowed||pairing==null)break;
    string file=Path.Combine(recorder.DirectoryPath,record.Id+".samples.jsonl");
    if(!File.Exists(file))continue;
    try{
     var prepared=await Task.Run(()=>ReadGraphSample(file));
     if(prepared.Points.Count<2)continue;
     using var request=new HttpRequestMessage(HttpMethod.Post,"https://telemetry-gateway.example/api/device/session-samples");
     request.Content=JsonContent.Create(new{sessionId=record.Id,totalSamples=prepared.TotalSamples,points=prepared.Points});
     request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",pairing.deviceToken);
     using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30));
     using var response=await http.SendAsync(request,timeout.Token);
     // Any failure ends the loop, so the remaining sessions wait for the next history run instead
     // of failing one after another.
     if(!response.IsSuccessStatusCode){syncNote="Courbes Android : HTTP "+(int)response.StatusCode;break;}
     var answer=await response.Content.ReadFromJsonAsync<JsonElement>(timeout.Token);
     // The server must report ok and at least 2 stored points before the session counts as done.
     if(!answer.TryGetProperty("ok",out var ok)||ok.ValueKind!=JsonValueKind.True||!answer.TryGetProperty("count",out var saved)||saved.GetInt32()<2)break;
     // The index is saved after each confirmed session, so a crash later in the loop does not lose
     // earlier confirmations.
     mobileUploadedGraphs[record.Id]=record.SampleCount+":"+record.EndedAt.ToUnixTimeMilliseconds();SaveGraphSyncState();
     syncNote="Courbes personnelles synchronisees : "+mobileUploadedGraphs.Count;
    }catch(HttpRequestException){syncNote="Courbes Android : liaison indisponible";break;}
    catch(TaskCanceledException){syncNote="Courbes Android : delai reseau depasse";break;}
    catch(IOException){syncNote="Courbes Android : fichier local occupe";break;}
    catch(JsonException){syncNote="Courbes Android : lecture incomplète";break;}
   }
 }

  /// <summary>
  /// Runs the PowerShell script beside the executable, hidden and at below-normal priority, and
  /// awaits its exit; librarySyncBusy blocks a new run until the previous one has ended.
  /// </summary>
  async Task SyncMobileLibraryAsync()
  {
   librarySyncBusy=true;
   try{
    if(!AccessAllowed||pairing==null)return;
    // A missing script is not an error; the method simply returns and the timer tries again after
    // 3 minutes.
    string script=Path.Combine(AppContext.BaseDirectory,"AutoSync-Bibliotheque-Assetto.ps1");
    if(!File.Exists(script))return;
    var info=new ProcessStartInfo("powershell.exe"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
    info.ArgumentList.Add("-NoProfile");info.ArgumentList.Add("-NonInteractive");info.ArgumentList.Add("-ExecutionPolicy");info.ArgumentList.Add("Bypass");info.ArgumentList.Add("-File");info.ArgumentList.Add(script);info.ArgumentList.Add("-DelayMs");info.ArgumentList.Add("80");
    using var process=Process.Start(info);
    try{if(process!=null)process.PriorityClass=ProcessPriorityClass.BelowNormal;}catch{}
    // After 12 hours the wait is cancelled and the process tree is killed if it is still running.
    if(process!=null){using var timeout=new CancellationTokenSource(TimeSpan.FromHours(12));try{await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);}catch(OperationCanceledException){try{if(!process.HasExited)process.Kill(true);}catch{}}}
   }catch(Exception){}
   finally{librarySyncBusy=false;}
  }
 /// <summary>
 /// Writes at most one line per minute to logs/compagnon-live.log; issues in between are dropped,
 /// not queued.
 /// </summary>
 void LogLiveRelayIssue(string code){
   if(DateTimeOffset.UtcNow-lastLiveIssueLog<TimeSpan.FromMinutes(1))return;
   lastLiveIssueLog=DateTimeOffset.UtcNow;
   try{string dir=Path.Combine(folder,"logs");Directory.CreateDirectory(dir);File.AppendAllText(Path.Combine(dir,"compagnon-live.log"),DateTimeOffset.Now.ToString("O")+" Relais mobile : "+code+Environment.NewLine);}catch{}
 }
 /// <summary>
 /// Posts the current frame to the live endpoint with a 3 s limit; failures are only logged and
 /// never change syncNote or access.
 /// </summary>
 async Task SendMobileLiveAsync(AcFrame frame){
   relayBusy=true;
   try{
     if(!AccessAllowed||pairing==null)return;
     using var req=new HttpRequestMessage(HttpMethod.Post,"https://telemetry-gateway.example/api/device/live");
     req.Content=JsonContent.Create(new{active=true,
       car=frame.Car,track=frame.Track,speed=frame.SpeedKmh,rpm=frame.Rpm,gear=frame.Gear,
       throttle=frame.Throttle,brake=frame.Brake,steering=frame.Steering,fuel=frame.Fuel,
       serverId=frame.KcServerId,serverName=frame.KcServerName,laps=frame.CompletedLaps,
       last=frame.LastLapMs,best=frame.BestLapMs,position=frame.Position,
       tyresOut=frame.TyresOut,damage=frame.DamageTotal});
     req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",pairing.deviceToken);
     // The short timeout, together with relayBusy, keeps at most one slow relay pending at any
     // time.
     using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));
     using var response=await http.SendAsync(req,timeout.Token).ConfigureAwait(false);
     if(!response.IsSuccessStatusCode)LogLiveRelayIssue("HTTP "+(int)response.StatusCode);
   }catch(HttpRequestException){LogLiveRelayIssue("Reseau indisponible");}
   catch(TaskCanceledException){LogLiveRelayIssue("Timeout");}
   catch(ObjectDisposedException){}
   finally{relayBusy=false;}
 }
 /// <summary>
 /// Without a frame, live-telemetry.json is deleted once the last write is more than 5 seconds old,
 /// so readers do not show stale data. The recorder and dashboard are told the feed is offline.
 /// </summary>
 void ReadAcSharedMemory(){var now=DateTimeOffset.UtcNow;if(!AcTelemetry.TryRead(out var frame,out var pollIssue)||frame==null){if(now-lastLiveFile>TimeSpan.FromSeconds(5)){try{File.Delete(Path.Combine(folder,"live-telemetry.json"));}catch{}}recorder.NoFrame();dashboard?.SetOffline(pollIssue);WriteCaptureDiagnostic(false,pollIssue);status.Text=pollIssue+"\n"+(pairing==null?"Compte PC non associe : flux local autorise, envoi KC desactive.":"Compte PC associe : chronos officiels attendus du serveur KC.")+(syncNote.Length>0?"\n"+syncNote:"");return;}lastFrame=frame;
   // The live relay is sent at most once per second and only when the previous one has finished.
   if(AccessAllowed&&pairing!=null&&!relayBusy&&now-lastMobileRelay>=TimeSpan.FromSeconds(1)){lastMobileRelay=now;_=SendMobileLiveAsync(frame);}
   recorder.Record(frame);WriteCaptureDiagnostic(true,recorder.LastError.Length==0?"Capture locale en cours":recorder.LastError);
   dashboard?.UpdateFrame(frame);
   // While paired, samples are also kept in memory per track/car key as a fallback for SyncTick;
   // for example, at 12,001 points the oldest 1001 are removed, leaving 11,000.
   if(pairing!=null){var key=Key(frame.Track,frame.Car);if(!points.TryGetValue(key,out var values)){values=new();points[key]=values;}values.Add(new(frame.Timestamp.ToString("O"),frame.SpeedKmh,frame.Rpm,frame.Gear,frame.Throttle,frame.Brake,frame.Steering,frame.Fuel));if(values.Count>12000)values.RemoveRange(0,values.Count-11000);}
   // The snapshot file is rewritten at most once per second through a .tmp file.
   if(now-lastLiveFile>=TimeSpan.FromSeconds(1)){lastLiveFile=now;try{var path=Path.Combine(folder,"live-telemetry.json");var snapshot=new LiveSnapshot(frame.Timestamp.ToString("O"),frame.Track,frame.Car,frame.SpeedKmh,frame.Rpm,frame.Gear,frame.Throttle,frame.Brake,frame.Steering,frame.Fuel,true,frame.KcServerId,frame.KcServerName,frame.SessionType,frame.CompletedLaps,frame.LastLapMs,frame.BestLapMs,frame.Position,frame.TyresOut,frame.DamageTotal);File.WriteAllText(path+".tmp",JsonSerializer.Serialize(snapshot));File.Move(path+".tmp",path,true);}catch(IOException){}}
   // The status label is refreshed at most every 500 ms, so the text is not rebuilt on every 100
   // ms frame.
   if(now-lastStatusUpdate<TimeSpan.FromMilliseconds(500))return;lastStatusUpdate=now;status.Text=$"AC EN DIRECT - {frame.SpeedKmh:F0} km/h / {frame.Rpm} tr/min / rapport {frame.Gear}\n{frame.Track} - {frame.Car}\n"+(frame.KcServerId.Length>0?$"Serveur {frame.KcServerName} detecte · {frame.CompletedLaps} tours (carriere locale)\n":"Session hors KC ou adresse serveur non reconnue\n")+(pairing==null?"LOCAL OK. Association Discord/Steam requise pour synchroniser avec KC.":"Association PC enregistree. Resultats KC soumis a verification serveur.")+(syncNote.Length>0?"\n"+syncNote:"")+(recorder.LastError.Length>0?"\n"+recorder.LastError:"");}
 /// <summary>
 /// The updater runs when ticks is a multiple of 86400, which at the 100 ms interval means every
 /// 8640 s; a tick that finds busy set skips that check.
 /// </summary>
 async Task SyncTick(){if(ticks%86400==0){try{string updater=Path.Combine(AppContext.BaseDirectory,"RALDABEX.APPS.exe");if(File.Exists(updater))Process.Start(new ProcessStartInfo(updater,"--check-updates"){UseShellExecute=true,WorkingDirectory=AppContext.BaseDirectory});}catch{}}
  // At most every 30 s, fetches official results and, for each result not yet uploaded in this
  // run, gathers matching samples.
  if(pairing==null||!AccessAllowed)return;if(!ValidPair(pairing)){pairing=null;syncNote="Association expiree : relie le PC, lecture locale toujours disponible.";return;}if(DateTimeOffset.UtcNow-lastUploadCheck<TimeSpan.FromSeconds(30))return;lastUploadCheck=DateTimeOffset.UtcNow;try{using var req=new HttpRequestMessage(HttpMethod.Get,"https://telemetry-gateway.example/api/device/results");req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",pairing.deviceToken);using var response=await http.SendAsync(req);if(!response.IsSuccessStatusCode){syncNote="Sync KC HTTP "+(int)response.StatusCode+" : re-associe le PC si necessaire.";return;}var results=await response.Content.ReadFromJsonAsync<List<ServerResult>>()??new();syncNote=results.Count==0?"KC en ligne. Import de resultats serveur encore a connecter.":"Resultats officiels KC disponibles : "+results.Count;foreach(var r in results){if(uploaded.Contains(r.id))continue;var matched=MatchSavedSamples(r);
 // Falls back to in-memory points when no saved samples match. More than 3600 points are reduced
 // to 3600 by index i*(n-1)/3599, which keeps the first and last; for example, with n=7199, i=1
 // picks index 2.
 if(matched.Count==0&&points.TryGetValue(Key(r.track.Split('|')[0],r.car),out var fallback))matched=fallback.Where(x=>DateTimeOffset.TryParse(x.timestamp,out var t)&&t.ToUnixTimeMilliseconds()>=r.started&&t.ToUnixTimeMilliseconds()<=r.ended).ToList();if(matched.Count==0)continue;if(matched.Count>3600){matched=Enumerable.Range(0,3600).Select(i=>matched[(int)((long)i*(matched.Count-1)/3599)]).ToList();}
 // A successful upload marks the result id; a 429 ends the whole pass until the next 30 s check,
 // and other errors leave the result to be retried.
 using var upload=new HttpRequestMessage(HttpMethod.Post,"https://telemetry-gateway.example/api/device/telemetry");upload.Content=JsonContent.Create(new{resultId=r.id,points=matched});upload.Headers.Authorization=new AuthenticationHeaderValue("Bearer",pairing.deviceToken);using var uploadResponse=await http.SendAsync(upload);if(uploadResponse.IsSuccessStatusCode){uploaded.Add(r.id);syncNote="Resultat confirme : telemetrie privee envoyee a KC.";}else if(uploadResponse.StatusCode==HttpStatusCode.TooManyRequests)return;}}catch(HttpRequestException){syncNote="Serveur KC indisponible : mesures locales conservees.";}}
 /// <summary>
 /// Flushes the recorder and cancels the pipe listener before releasing the timer, HTTP client and
 /// tray icon.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){recorder.Flush();pipeCts.Cancel();pipeCts.Dispose();timer.Stop();timer.Dispose();http.Dispose();tray?.Dispose();}base.Dispose(disposing);}
}
