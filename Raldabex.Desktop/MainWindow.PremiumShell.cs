/*
 * Runs the main window's built-in web interface and the member-API actions that the interface asks
 * for. Each handler first checks roleVerified and web.CoreWebView2. It then gets a client from
 * MemberClientAsync, sends a request with an Origin header, and turns each outcome into an
 * anonymous object with ok and error instead of throwing. SendPremiumEvent and ReplyPremium post
 * such objects back to the page. SetupPremiumShell must run first: InitializePremiumAsync then
 * sets premiumReady, and until that flag is set ShowPremiumShell, SendPremiumEvent and
 * ReplyPremium do nothing. The handlers share roleVerified, premiumReady, portalRequested,
 * kcPresenceInFlight, discordAuthDialog and the association.json file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Raldabex.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Sends one write to the member API, but only for the method and path pairs allowed below.
        /// encoded carries a base64 binary body; otherwise payload is sent as JSON. The result is
        /// always an object: ok=true with the parsed data, or ok=false with an error and, when the
        /// server answered, its status.
        /// </summary>
        async Task<object> OfficialModWriteAsync(string path, string method, object payload = null, string encoded = null)
        {
            if (!roleVerified) return new { ok = false, error = "Connexion Discord KC Membre nécessaire" };
            // Path ids must be exactly 36 characters of hex digits and hyphens, in any case.
            // Example: PUT on /api/member/mods/admin/upload/{id}/part/3 passes, but the same path
            // with POST matches no branch and is refused.
            var validAction = method == "POST" && (path == "/api/member/pilots/challenges"
                || System.Text.RegularExpressions.Regex.IsMatch(path, @"^/api/member/pilots/challenges/[0-9a-f-]{36}/respond$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                || method == "POST" && path == "/api/member/mods/admin/link"
                || method == "POST" && path == "/api/member/mods/admin/upload/init"
                || method == "PUT" && System.Text.RegularExpressions.Regex.IsMatch(path, @"^/api/member/mods/admin/upload/[0-9a-f-]{36}/part/\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || method == "POST" && System.Text.RegularExpressions.Regex.IsMatch(path, @"^/api/member/mods/admin/upload/[0-9a-f-]{36}/complete$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || method == "POST" && System.Text.RegularExpressions.Regex.IsMatch(path, @"^/api/member/mods/admin/preview/[0-9a-f-]{36}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || method == "POST" && path == "/api/member/mods/admin/publish"
                || method == "DELETE" && System.Text.RegularExpressions.Regex.IsMatch(path, @"^/api/member/mods/admin/[0-9a-f-]{36}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || method == "POST" && System.Text.RegularExpressions.Regex.IsMatch(path, @"^/api/member/mods/admin/[0-9a-f-]{36}/classify$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!validAction)
                return new { ok = false, error = "Action de publication non autorisée" };
            // A binary segment is accepted only with a PUT part upload or a preview POST. Its
            // length must be 1 to 11,200,000 characters and a multiple of 4. At most 11,200,000 /
            // 4 × 3 = 8,400,000 bytes can therefore be sent at once.
            if (encoded != null && ((method != "PUT" && !System.Text.RegularExpressions.Regex.IsMatch(path, @"^/api/member/mods/admin/preview/[0-9a-f-]{36}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                || encoded.Length > 11200000 || encoded.Length < 1 || (encoded.Length % 4) != 0))
                return new { ok = false, error = "Segment de fichier invalide" };
            try
            {
                if (web.CoreWebView2 == null) return new { ok = false, error = "Connexion Discord non initialisée" };
                // The client comes from MemberClientAsync and is disposed after this one request.
                // A null client means the member session must be reopened.
                using var http = await MemberClientAsync(); if (http == null) return new { ok = false, error = "Reconnecte Discord KC pour publier" };
                using var request = new HttpRequestMessage(new HttpMethod(method), "https://members-api.example" + path);
                request.Headers.TryAddWithoutValidation("Origin", "https://members-api.example");
                // A bad base64 string makes Convert.FromBase64String throw FormatException, which
                // the last catch filter turns into an invalid-data error. DELETE requests carry no
                // body, and a null payload is sent as an empty JSON object.
                if (encoded != null) { request.Content = new ByteArrayContent(Convert.FromBase64String(encoded)); request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream"); }
                else if (method != "DELETE") request.Content = new StringContent(JsonSerializer.Serialize(payload ?? new { }), Encoding.UTF8, "application/json");
                // Only the headers are awaited here, so the status codes below can short-circuit
                // before any body is read.
                using var res = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                // 404 and 501 get their own message and are checked before the body is parsed. 403
                // and 401 are handled the same way just below.
                if (res.StatusCode == HttpStatusCode.NotFound || res.StatusCode == HttpStatusCode.NotImplemented) return new { ok = false, status = (int)res.StatusCode, error = "Action administrative non encore installée sur Cloudflare" };
                if (res.StatusCode == HttpStatusCode.Forbidden) return new { ok = false, status = 403, error = "Opération réservée aux administrateurs KC" };
                if (res.StatusCode == HttpStatusCode.Unauthorized) return new { ok = false, status = 401, error = "Session KC expirée : reconnecte Discord" };
                // The body is parsed with a limit of 1000000 before the success check, so that a
                // failure can use the server's own message through OfficialError, with the given
                // fallback text.
                var doc = await ReadOfficialJsonAsync(res, 1000000); if (!res.IsSuccessStatusCode) return new { ok = false, status = (int)res.StatusCode, error = OfficialError(doc, "Publication KC impossible") };
                return new { ok = true, data = doc };
            }
            catch (HttpRequestException)      { return new { ok = false, error = "Service KC inaccessible" }; }
            catch (TaskCanceledException) { return new { ok = false, error = "Le serveur KC met trop de temps à répondre" }; }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is ArgumentException || ex is FormatException || ex is System.Security.SecurityException) { return new { ok = false, error = "Réponse ou données KC invalides" }; }
        }
        /// <summary>
        /// Links this PC to the member account through the companion program. It first asks the API
        /// for a pairing ticket and hands the returned launch link to Companion.Pair. It then waits
        /// for association.json to change and for CheckPairedDeviceAsync to confirm the device.
        /// </summary>
        async Task<object> PairCompanionAsync()
        {
            if (!roleVerified) return new { ok=false, error="Connecte-toi avec Discord KC (rôle Membre) avant d'associer ton PC" };
            if (web.CoreWebView2 == null) return new { ok=false, error="Connexion Discord non initialisée" };
            try
            {
                // The ticket request needs the same member session as the other API calls. A null
                // client is reported as an expired session.
                using var http = await MemberClientAsync(); if (http == null) return new { ok = false, error = "Session Discord expirée : clique CONNECTER DISCORD puis réessaie" };
                using var request=new HttpRequestMessage(HttpMethod.Post,"https://members-api.example/api/member/desktop/ticket");
                request.Headers.TryAddWithoutValidation("Origin", "https://members-api.example");
                request.Content=new StringContent("{}",Encoding.UTF8,"application/json");
                using var res=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead);
                var doc=await ReadOfficialJsonAsync(res,10000);
                if(!res.IsSuccessStatusCode) return new { ok=false, error=OfficialError(doc,"Association refusée (HTTP "+(int)res.StatusCode+")")};
                // A successful response must be a JSON object whose launchUrl is a string, or no
                // pairing is attempted.
                if(doc.ValueKind!=JsonValueKind.Object || !doc.TryGetProperty("launchUrl",out var launch) || launch.ValueKind!=JsonValueKind.String) return new { ok=false, error="Ticket de liaison absent"};
                string link=launch.GetString()??"";
                if(!System.Text.RegularExpressions.Regex.IsMatch(link,@"^raldabex-kc://pair\?ticket=[A-Za-z0-9_-]{43}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant)) return new { ok=false, error="Ticket de liaison invalide"};
                string associationPath=Path.Combine(Program.DataDirectory,"association.json");
                // The file content is read before the companion starts, so a later change can be
                // told apart from a stale file. A read error counts as no previous content.
                string? previous=null; try{ if(File.Exists(associationPath))previous=await File.ReadAllTextAsync(associationPath); }catch(IOException){}
                if(!Companion.Pair(link)) return new { ok=false, error="Compagnon introuvable. Réinstalle RALDABEX.APPS puis recommence"};
                // Polls 20 times at 500 ms, which gives about 10 seconds before the unconfirmed
                // result below is returned.
                for(int attempt=0;attempt<20;attempt++)
                {
                    await Task.Delay(500);
                    string? current=null;
                    try{ if(File.Exists(associationPath))current=await File.ReadAllTextAsync(associationPath); }catch(IOException){}catch(UnauthorizedAccessException){}
                    // Any non-empty content that differs from the snapshot triggers a device
                    // check. previous is never updated, so the same changed file triggers a new
                    // check on every later attempt until one of the two decisive results arrives.
                    if(!string.IsNullOrEmpty(current)&&current!=previous)
                    {
                        // Completion stays pending until both the local activity
                        // file and KC's authorized-device rendezvous confirm.
                        string checkResult=await CheckPairedDeviceAsync();
                        if(checkResult=="KC_AUTHORIZED_DEVICE") return new { ok=true, paired=true, message="PC associé à ton compte Discord KC" };
                        if(checkResult=="KC_DEVICE_REVOKED") return new { ok=false, error="Association refusée ou expirée : reconnecte Discord KC"};
                        current=null;
                    }
                }
                return new { ok=false, error="Demande envoyée au compagnon, mais association non confirmée. Vérifie sa fenêtre puis réessaie"};
            }
            catch(HttpRequestException){ return new { ok=false, error="Connexion au service KC impossible"};}
            catch(TaskCanceledException){ return new { ok=false, error="KC ne répond pas. Réessaie"};}
            catch(Exception ex) when(ex is JsonException||ex is InvalidOperationException||ex is ArgumentException){ return new { ok=false, error="Association impossible : réponse KC invalide"};}
        }

        /// <summary>
        /// Reads a string property as plain text. It returns an empty string when the key is
        /// missing, the value is not a string, the value is longer than limit, or any character is
        /// a control character such as a newline. Example: a 121-character title with limit 120
        /// gives an empty string. root must be a JSON object, because TryGetProperty throws
        /// InvalidOperationException on other kinds.
        /// </summary>
        private static string ModField(JsonElement root,string key,int limit=200)
        {
            if(!root.TryGetProperty(key,out var item)||item.ValueKind!=JsonValueKind.String)return "";
            string value=item.GetString()??"";
            return value.Length>limit||value.Any(char.IsControl)?"":value;
        }
        /// <summary>
        /// Builds a dictionary with seven text fields, each cut to empty by ModField above its own
        /// length limit. withFile adds filename and size for listings that describe an archive.
        /// </summary>
        private static object ModMetadata(JsonElement m,bool withFile=false)
        {
            var d=new System.Collections.Generic.Dictionary<string,object?>{["title"]=ModField(m,"title",120),["kind"]=ModField(m,"kind",25),["category"]=ModField(m,"category",30),["description"]=ModField(m,"description",1600),["author"]=ModField(m,"author",120),["version"]=ModField(m,"version",40),["license"]=ModField(m,"license",120)};
            // Size falls back to 0 when it is missing, is not a number or is not an Int64.
            if(withFile){d["filename"]=ModField(m,"filename",150);d["size"]=m.TryGetProperty("size",out var sz)&&sz.ValueKind==JsonValueKind.Number&&sz.TryGetInt64(out var n)?n:0L;}
            return d;
        }
        /// <summary>
        /// Gets a download answer for one mod. The answer is either an external link, opened in the
        /// default browser, or a signed API URL, which is streamed to a file the user picks.
        /// </summary>
        async Task<object> HandleModDownloadAsync(JsonElement input)
        {
            // modId is read with a limit of 36 and must then match the same 36-character id shape
            // used in the API paths. An empty or longer value is reported as an unknown mod.
            string modId=ModField(input,"modId",36); if(!System.Text.RegularExpressions.Regex.IsMatch(modId,@"^[0-9a-f-]{36}$",System.Text.RegularExpressions.RegexOptions.IgnoreCase))return new{ok=false,error="Mod inconnu"};
            var reply=await OfficialGetAsync("/api/member/mods/"+modId+"/download");
            // The reply from OfficialGetAsync is an arbitrary object, so it is serialized and
            // parsed again to read ok and data as JSON. A failed reply is passed through
            // unchanged.
            using var doc=JsonDocument.Parse(JsonSerializer.Serialize(reply));JsonElement root=doc.RootElement;
            if(!root.TryGetProperty("ok",out var okEl)||!okEl.GetBoolean())return reply;
            if(!root.TryGetProperty("data",out var data))return new{ok=false,error="Lien non disponible"};
            // An external link must be an absolute https URL on one of two fixed host names with
            // no user info. It is then opened through the shell, and the method returns without
            // downloading anything.
            if(data.TryGetProperty("externalUrl",out var externalUrl)){string external=externalUrl.GetString()??"";if(!Uri.TryCreate(external,UriKind.Absolute,out var externalUri)||externalUri.Scheme!="https"||externalUri.Host!="modsfire.com"&&externalUri.Host!="www.modsfire.com"||externalUri.UserInfo.Length>0)return new{ok=false,error="Lien externe non autorisé"};try{Process.Start(new ProcessStartInfo(external){UseShellExecute=true});return new{ok=true};}catch{return new{ok=false,error="Impossible d'ouvrir le lien ModsFire"};}}
            if(!data.TryGetProperty("url",out var urlEl))return new{ok=false,error="URL de téléchargement absente"};
            string downloadUrl=urlEl.GetString()??"";
            // A direct link must be https on the member API host, with no user info and no
            // fragment. Its path must be /api/public/kc-mod/ followed by a 36-character id, a dot,
            // 10 to 13 digits, a dot, and a 43-character token.
            if(!Uri.TryCreate(downloadUrl,UriKind.Absolute,out var downloadUri)||downloadUri.Scheme!="https"||downloadUri.Host!=new Uri("https://members-api.example").Host||downloadUri.UserInfo.Length>0||downloadUri.Fragment.Length>0||!System.Text.RegularExpressions.Regex.IsMatch(downloadUri.AbsolutePath,@"^/api/public/kc-mod/[0-9a-f-]{36}\.\d{10,13}\.[A-Za-z0-9_-]{43}$",System.Text.RegularExpressions.RegexOptions.IgnoreCase))return new{ok=false,error="Lien de téléchargement non autorisé"};
            // Example for the replacement below: a server name of "../x y.zip" becomes
            // ".._x_y.zip", because the slash and the space each become an underscore.
            string filename=data.TryGetProperty("filename",out var fnEl)?fnEl.GetString()??"kc-mod.zip":"kc-mod.zip";
            // Strip path elements from the server-supplied filename as defense in depth.
            filename=System.Text.RegularExpressions.Regex.Replace(filename,@"[^a-zA-Z0-9_.-]","_");
            // The dialog asks before overwriting an existing file, so FileMode.Create below only
            // truncates a file the user agreed to replace.
            using var savePicker=new SaveFileDialog{Title="Enregistrer le mod KC",FileName=filename,Filter="Archives KC (*.zip;*.7z;*.rar)|*.zip;*.7z;*.rar|Tous les fichiers (*.*)|*.*",OverwritePrompt=true};
            if(savePicker.ShowDialog(this)!=DialogResult.OK)return new{ok=false,error="Téléchargement annulé"};
            // The member client gets a 45-minute timeout for large archives. A declared
            // Content-Length above ModMaxBytes is refused before the file is opened. The body is
            // then streamed to disk with a 128 KiB buffer and asynchronous file access.
            try{using var http=await MemberClientAsync();if(http==null)return new{ok=false,error="Connexion Discord KC requise"};http.Timeout=TimeSpan.FromMinutes(45);using var res=await http.GetAsync(downloadUri,HttpCompletionOption.ResponseHeadersRead);if(!res.IsSuccessStatusCode)return new{ok=false,error="Téléchargement indisponible (lien expiré)"};long? length=res.Content.Headers.ContentLength;if(length.HasValue&&length.Value>ModMaxBytes)return new{ok=false,error="Archive trop volumineuse"};using var source=await res.Content.ReadAsStreamAsync();using var dest=new FileStream(savePicker.FileName,FileMode.Create,FileAccess.Write,FileShare.None,128*1024,true);await source.CopyToAsync(dest);return new{ok=true};}
            catch(Exception ex) when(ex is HttpRequestException || ex is IOException || ex is TaskCanceledException || ex is UnauthorizedAccessException){return new{ok=false,error="Téléchargement interrompu, vérifie ta connexion et réessaie"};}
        }

        // Lightweight presence: no raw chat, map or car-mod inventory.
        async Task<object> UpdateKcPresenceAsync(bool offline = false)
        {
            // Presence is only sent for a confirmed member with an initialized web view.
            if (!roleVerified || web.CoreWebView2 == null)
                return new { ok = false, error = "Compte Discord KC non confirmé" };
            // The flag is set before the first await, so a second call made while a request is
            // pending returns at once. The finally block clears it on every exit path.
            if (kcPresenceInFlight) return new { ok = false, error = "Synchronisation en cours" };
            kcPresenceInFlight = true;
            try
            {
                using var http = await MemberClientAsync();
                if (http == null) return new { ok = false, error = "Session Discord expirée" };
                // offline sends DELETE with no body; otherwise POST sends an empty JSON object.
                using var request = new HttpRequestMessage(
                    offline ? HttpMethod.Delete : HttpMethod.Post,
                    "https://members-api.example/api/member/pilots/presence");
                request.Headers.TryAddWithoutValidation(
                    "Origin", "https://members-api.example");
                if (!offline)
                    request.Content = new StringContent(
                        "{}", Encoding.UTF8, "application/json");
                using var response = await http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead);
                // 404 gets its own message. Every other non-success status is reported with its
                // numeric code.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return new { ok = false, error = "Présence KC non installée sur Cloudflare (404)." };
                if (!response.IsSuccessStatusCode)
                    return new { ok = false, error = $"Présence KC non confirmée (HTTP {(int)response.StatusCode})" };
                return new { ok = true };
            }
            catch (HttpRequestException) { return new { ok = false, error = "Service KC indisponible" }; }
            catch (TaskCanceledException) { return new { ok = false, error = "Service KC : délai dépassé" }; }
            catch (InvalidOperationException) { return new { ok = false, error = "Authentification KC non disponible" }; }
            finally { kcPresenceInFlight = false; }
        }

        /// <summary>
        /// Replaces the old toolbar with the premium web view and its return button. Setup is
        /// deferred to the Shown event, which a form raises only the first time it is displayed.
        /// </summary>
        private void SetupPremiumShell(FlowLayoutPanel oldBar)
        {
            oldBar.Visible=false; Controls.Add(premium); Controls.Add(returnPremium);
            premium.BringToFront();
            returnPremium.Click+=(_,_)=>ShowPremiumShell();
            Shown+=async(_,_)=>await InitializePremiumAsync();
        }
        /// <summary>
        /// Creates the WebView2 environment in a PremiumWebProfile folder under DataDirectory and
        /// locks down the browser settings. It maps the ui folder and DataDirectory to virtual
        /// hosts, loads the page, and shows the shell unless portalRequested is set. Any failure is
        /// shown in the status text and in a message box.
        /// </summary>
        private async Task InitializePremiumAsync()
        {
            try{
                string dir=Path.Combine(AppContext.BaseDirectory,"ui");
                // Without ui/index.html nothing is initialized, so premiumReady stays false and
                // the premium shell is never shown.
                if(!File.Exists(Path.Combine(dir,"index.html")))
                {
                    message.Text="Interface V6.4 absente du programme installé. Relance CONSTRUIRE-APPLICATION-WINDOWS.cmd.";
                    MessageBox.Show(this,"Fichiers V6 manquants dans l'installation. Reconstruire l'application depuis les sources.","RALDABEX.APPS",MessageBoxButtons.OK,MessageBoxIcon.Error);
                    return;
                }
                var env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(Program.DataDirectory,"PremiumWebProfile"));
                await premium.EnsureCoreWebView2Async(env);
                premium.CoreWebView2.Settings.AreDevToolsEnabled=false;
                premium.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
                premium.CoreWebView2.Settings.IsPasswordAutosaveEnabled=false;
                premium.CoreWebView2.Settings.IsWebMessageEnabled=true;
                premium.CoreWebView2.Settings.IsStatusBarEnabled=false;
                // The interface folder is served with cross-origin access denied, while
                // DataDirectory is served on MediaHost with access allowed.
                premium.CoreWebView2.SetVirtualHostNameToFolderMapping(PremiumHost,dir,CoreWebView2HostResourceAccessKind.DenyCors);
                premium.CoreWebView2.SetVirtualHostNameToFolderMapping(MediaHost,Program.DataDirectory,CoreWebView2HostResourceAccessKind.Allow);
                premium.CoreWebView2.WebMessageReceived+=PremiumMessageReceived;
                // Any navigation that is not https on PremiumHost is cancelled. Example: http on
                // that host, or https on another host, never leaves the current page.
                premium.CoreWebView2.NavigationStarting+=(_,e)=>{if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out var uri)||uri.Scheme!="https"||!uri.Host.Equals(PremiumHost,StringComparison.OrdinalIgnoreCase))e.Cancel=true;};
                // Marking the request handled with no new window set means pop-ups are dropped.
                premium.CoreWebView2.NewWindowRequested+=(_,e)=>e.Handled=true;
                // Set before Navigate, so events and replies sent from here on reach the page.
                premiumReady=true;
                premium.CoreWebView2.Navigate("https://raldabex-ui.local/index.html?build=kc-event-v3-garage-brand1");
                LoadAssettoLibraryRoot();
                if(!portalRequested)ShowPremiumShell();
            }catch(Exception ex){message.Text="Impossible de charger RALDABEX Premium : "+ex.Message;MessageBox.Show(this,"Interface RALDABEX V6 indisponible : "+ex.Message,"RALDABEX.APPS",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }
        /// <summary>
        /// Brings the premium view to the front over the local and web views. The event panel is
        /// hidden even while the premium view is not ready, and a fresh status event is posted
        /// every time the shell is shown.
        /// </summary>
        private void ShowPremiumShell()
        {
            kcEventPanel?.Hide();
            if(!premiumReady)return;portalRequested=false;local.Hide();web.Hide();returnPremium.Hide();premium.Show();premium.BringToFront();SendPremiumEvent("status",PremiumStatus());
        }
        /// <summary>
        /// Opens the sign-in dialog for provider, with Discord as the default. Steam linking
        /// requires an already verified Discord role. A dialog that is still open is brought
        /// forward instead of creating a second one.
        /// </summary>
        private async void ShowAuthentication(string provider="discord")
        {
            if(provider=="steam"&&!roleVerified){SendPremiumEvent("login",new{ok=false,error="Connecte d'abord ton Discord KC avant de lier Steam."});return;}
            if(web.CoreWebView2==null){SendPremiumEvent("login",new{ok=false,error="Connexion Discord en cours d'initialisation. Réessaie."});return;}
            if(discordAuthDialog!=null&&!discordAuthDialog.IsDisposed){discordAuthDialog.Activate();return;}
            var dialog=new DiscordAuthDialog(provider);
            discordAuthDialog=dialog;
            dialog.FormClosed+=async(_,_)=>
            {
                bool connected=dialog.Connected;
                // The field is cleared only if it still points at this dialog, so a newer dialog
                // opened meanwhile is not forgotten.
                if(ReferenceEquals(discordAuthDialog,dialog))discordAuthDialog=null;
                ShowPremiumShell();

                if(!connected&&!string.IsNullOrWhiteSpace(dialog.LastError))SendPremiumEvent("login",new{ok=false,error=dialog.LastError});
                if(connected&&web.CoreWebView2!=null)
                {
                    // A just-started SSO check can beat the worker's session
                    // cookie. Wait for that single check, then read it again.
                    for(int attempt=0;attempt<60&&roleCheckRunning;attempt++)await Task.Delay(250);
                    if(!roleCheckRunning)await VerifyRoleAsync();
                    SendPremiumEvent("login",new{ok=roleVerified,message=roleVerified?"Discord connecté et rôle KC validé.":"Profil Discord non confirmé. Relance Connecter Discord."});
                }
            };
            dialog.Show(this);
            // The dialog is created on the same WebView2 environment as the main web view.
            try{await dialog.InitializeAsync(web.CoreWebView2.Environment);}
            // A late WebView rejection must not become an unobserved task error
            // after the user already closed the modal.
            catch(Exception){if(!dialog.IsDisposed)dialog.Close();}
        }
        /// <summary>
        /// Signs out locally and remotely. The result object always has ok=true, with remoteRevoked
        /// telling whether the server-side revocation succeeded.
        /// </summary>
        private async Task<object> LogoutDiscordAsync()
        {
            // Presence is marked offline first, because UpdateKcPresenceAsync returns early once
            // roleVerified is false.
            if(roleVerified)await UpdateKcPresenceAsync(true);
            authEpoch++;
            lastRoleApproved=DateTimeOffset.MinValue;
            verifiedDiscordName="";
            ApplyAccess(false);
            if(discordAuthDialog!=null&&!discordAuthDialog.IsDisposed)discordAuthDialog.Close();
            bool remoteRevoked=false;
            if(web.CoreWebView2!=null)remoteRevoked=await KcSessionVerifier.RevokeAsync(web.CoreWebView2.CookieManager);
            // Web UI state is convenience only; remote revocation is separate.
            try{if(web.CoreWebView2!=null){var cookies=await web.CoreWebView2.CookieManager.GetCookiesAsync("https://members-api.example");foreach(var c in cookies)if(c.Name=="__Host-raldabex"||c.Name=="__Host-raldabex-state")web.CoreWebView2.CookieManager.DeleteCookie(c);}}catch{}
            // Removing association.json means the next pairing starts from an empty snapshot.
            try{string p=Path.Combine(Program.DataDirectory,"association.json");if(File.Exists(p))File.Delete(p);}catch{}
            StopCompanion(); ShowPremiumShell(); SendPremiumEvent("status",PremiumStatus());
            return new{ok=true,remoteRevoked,message=remoteRevoked?"":"Déconnexion locale effectuée ; révocation sur KC à confirmer lorsque le réseau revient."};
        }
        /// <summary>
        /// Deletes the cookies of discord.com and discordapp.com and of their subdomains, with
        /// errors ignored. Example: ".discord.com" trims to "discord.com" and is deleted, while
        /// "notdiscord.com" neither equals the domain nor ends with ".discord.com", so it is kept.
        /// </summary>
        private async Task ClearDiscordAccountSelectionAsync()
        {
            try
            {
                if(web.CoreWebView2==null)return;
                foreach(string domain in new[]{"discord.com","discordapp.com"})
                {
                    var cookies=await web.CoreWebView2.CookieManager.GetCookiesAsync("https://"+domain+"/");
                    foreach(var cookie in cookies)
                    {
                        string hostName=cookie.Domain.TrimStart('.');
                        if(hostName.Equals(domain,StringComparison.OrdinalIgnoreCase)||hostName.EndsWith("."+domain,StringComparison.OrdinalIgnoreCase))
                            web.CoreWebView2.CookieManager.DeleteCookie(cookie);
                    }
                }
            }
            catch{}
        }
        /// <summary>
        /// Signs out, forgets the Discord cookies, then reopens Discord sign-in. It returns the
        /// sign-out result, not the outcome of the new sign-in.
        /// </summary>
        private async Task<object> SwitchDiscordAsync()
        {
            object result=await LogoutDiscordAsync();
            await ClearDiscordAccountSelectionAsync();
            ShowAuthentication("discord");
            return result;
        }
        /// <summary>
        /// Accepts a message source only when it is https on PremiumHost with the default port.
        /// Example: https on that host at port 8443 is rejected.
        /// </summary>
        private static bool IsPremiumMessage(string source){return Uri.TryCreate(source,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.Host.Equals(PremiumHost,StringComparison.OrdinalIgnoreCase)&&u.IsDefaultPort;}
        private void SendPremiumEvent(string kind,object payload)
        {
            if(!premiumReady||premium.CoreWebView2==null||IsDisposed)return;
            // A null payload becomes an empty object. A payload that does not serialize to a JSON
            // object makes AsObject throw, and it is dropped without sending. An "event" key
            // already in the payload is overwritten by kind.
            try{var node=System.Text.Json.JsonSerializer.SerializeToNode(payload)?.AsObject()??new System.Text.Json.Nodes.JsonObject();node["event"]=kind;premium.CoreWebView2.PostWebMessageAsJson(node.ToJsonString());}catch{}
        }
        private void ReplyPremium(int id,object payload)
        {
            if(!premiumReady||premium.CoreWebView2==null||IsDisposed)return;
            // Works like SendPremiumEvent, but tags the reply with replyTo so that the page can
            // match it to the request id it sent.
            try{var node=System.Text.Json.JsonSerializer.SerializeToNode(payload)?.AsObject()??new System.Text.Json.Nodes.JsonObject();node["replyTo"]=id;premium.CoreWebView2.PostWebMessageAsJson(node.ToJsonString());}catch{}
        }

        // Local visual presentation; does not touch KC or game data.
        private static string VisualPreferenceFile => Path.Combine(Program.DataDirectory, "visual-preferences.json");
    }
}
