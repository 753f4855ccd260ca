/*
 * Talks to the X Live HTTP API for one selected account. It turns an OAuth authorization code into
 * a checked session, confirms the account identity, reads the recommended region, and lists,
 * creates and deletes streaming sources. Bind picks the account through a CentralAccountSession,
 * and the source and region calls need Central to be set first. LiveRequestCore reloads Session
 * from that store before every request, so Session is shared state that any call can replace.
 * Exchange and the unbound identity check use the simpler Request helper, which neither reloads
 * the session nor retries.
 */
using System; using System.Net; using System.Net.Http; using System.Net.Http.Headers; using System.Collections.Generic; using System.Linq; using System.Text; using System.Threading; using System.Threading.Tasks; using BriviRa.Xsplit.AddinFramework; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using System.Text.RegularExpressions; using BriviRa.Xsplit.AddinFramework.Classes;
namespace XLive {
 internal sealed class XApi : IDisposable {
  readonly HttpClient http;
  internal Session Session;
  internal string AccountReference;
  internal CentralAccountSession Central;
  /// <summary>
  /// Automatic redirects are turned off so that LiveRequestCore can check a region redirect before
  /// following it.
  /// </summary>
  internal XApi() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }
  /// <summary>
  /// Requests give up after 25 seconds, and response bodies larger than 1 MiB (1048576 bytes) fail
  /// instead of being buffered.
  /// </summary>
  internal XApi(HttpMessageHandler handler) { http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 1048576 }; }
  static string Escape(string value) { return Uri.EscapeDataString(value); }
  /// <summary>
  /// Both fields are cleared first and set only after Read returns. An empty userId, or a Read that
  /// throws, therefore leaves no account selected.
  /// </summary>
  internal void Bind(IAddinHost host, string userId) { Central = null; Session = null; if (string.IsNullOrEmpty(userId)) return; var central = new CentralAccountSession(host, userId); var session = central.Read(); Central = central; Session = session; }
  internal async Task Exchange(XLiveAuthorizationCode grant, CancellationToken ct) {
   // This is the PKCE code exchange: the verifier must belong to the challenge used when the code
   // was issued. Any non-success status throws from Request.
   var token = await Request(HttpMethod.Post, StaticClass.CheckConfig("XLIVE_API", "xlive_api", "https://api.x.com/2/") + "oauth2/token", new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "client_id", XLiveExternalAuth.ClientId }, { "redirect_uri", grant.RedirectUri }, { "code", grant.Code }, { "code_verifier", grant.Verifier } }, null, ct);
   // The scope string is split on spaces or commas. For example, "tweet.read,users.read
   // offline.access" gives three scopes.
   int? expires = (int?)token["expires_in"]; var candidate = new Session { AccessToken = (string)token["access_token"], RefreshToken = (string)token["refresh_token"], Scopes = ((string)token["scope"] ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries) };
   // The token is rejected unless it has an access token, a refresh token and the bearer type.
   // expires_in must be between 1 and 31536000 seconds (one year).
   if (string.IsNullOrWhiteSpace(candidate.AccessToken) || string.IsNullOrWhiteSpace(candidate.RefreshToken) || expires == null || expires.Value <= 0 || expires.Value > 31536000 || !string.Equals((string)token["token_type"], "bearer", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("X Live did not grant the required account permissions. Please authorize again.");
   // Every one of these five scopes must appear exactly as written; a partial grant is refused.
   foreach (var scope in "users.read tweet.read broadcast.read broadcast.write offline.access".Split(' ')) if (Array.IndexOf(candidate.Scopes, scope) < 0) throw new InvalidOperationException("X Live did not grant the required account permissions. Please authorize again.");
   // Session is replaced only after the identity check passes and no cancellation was requested. A
   // failed exchange keeps the previous session.
   candidate.ExpiresUtc = DateTime.UtcNow.AddSeconds(expires.Value); await Identity(candidate, ct); ct.ThrowIfCancellationRequested(); Session = candidate;
  }
  async Task Identity(Session session, CancellationToken ct) {
   // A new candidate token (or any token with no Central account) is used directly. The bound
   // session goes through LiveRequest, which reads its session from Central. The id must be
   // non-empty and digits only.
   var bound = Central != null && session == Session; var json = !bound ? await Request(HttpMethod.Get, StaticClass.CheckConfig("XLIVE_API", "xlive_api", "https://api.x.com/2/") + "users/me?user.fields=verified_type", null, session.AccessToken, ct) : await LiveRequest(HttpMethod.Get, "users/me?user.fields=verified_type", null, ct); var data = json["data"] as JObject; var id = (string)data?["id"]; if (data == null || string.IsNullOrEmpty(id) || !Regex.IsMatch(id, "^[0-9]+$") || string.IsNullOrWhiteSpace((string)data["username"])) throw new InvalidOperationException("X Live returned an invalid account response.");
   // With an account bound, the token must belong to that same user. This stops a new
   // authorization from silently switching the account.
   if (Central != null && id != Central.UserId) throw new InvalidOperationException("The X Live account changed. Select the account again before streaming.");
   (!bound ? session : Session).UserId = id; (!bound ? session : Session).Username = (string)data["username"]; (!bound ? session : Session).DisplayName = (string)data["name"]; (!bound ? session : Session).VerifiedType = (string)data["verified_type"];
  }
  internal async Task Refresh(CancellationToken ct) {
   // The session comes back from the account store, and then the identity call below fills in the
   // user details and the verified type.
   if (Central == null) throw new InvalidOperationException("Select an X Live account first."); Session = await Central.GetAsync(ct, null).ConfigureAwait(false);
   await Identity(Session, ct).ConfigureAwait(false);
  }
  /// <summary>
  /// Refresh also checks the identity, so an account change throws here before CanStream is read.
  /// </summary>
  internal async Task CheckStreamingEligibility(CancellationToken ct) { await Refresh(ct).ConfigureAwait(false); if (!Session.CanStream) throw new InvalidOperationException(Session.StreamingUnavailable); }
  /// <summary>
  /// The session is refreshed when it expires within the next minute.
  /// </summary>
  async Task<JArray> SourceResponse(CancellationToken ct) { if (Session == null) throw new InvalidOperationException("Connect an X account first."); if (Session.ExpiresUtc <= DateTime.UtcNow.AddMinutes(1)) await Refresh(ct); var json = await LiveRequest(HttpMethod.Get, "users/{user}/sources", null, ct); return json["sources"] as JArray ?? throw new InvalidOperationException("X returned an unexpected source response."); }
  /// <summary>
  /// Entries that are not objects, or that have a blank id, are skipped. Active is null when
  /// is_stream_active is missing or not a boolean, so "unknown" stays apart from false.
  /// </summary>
  internal async Task<IReadOnlyList<SourceChoice>> ListSources(CancellationToken ct) { var values = await SourceResponse(ct).ConfigureAwait(false); var result = new List<SourceChoice>(); foreach (var item in values.OfType<JObject>()) { var id = (string)item["id"]; if (string.IsNullOrWhiteSpace(id)) continue; var activeToken = item["is_stream_active"]; bool? active = activeToken != null && activeToken.Type == JTokenType.Boolean ? (bool?)activeToken : null; result.Add(new SourceChoice(id, (string)item["name"], active)); } return result; }
  internal async Task<string> GetRecommendedRegion(CancellationToken ct) {
   // The region endpoint may answer with a redirect, which LiveRequestCore follows. Surrounding
   // whitespace is trimmed from the region.
   var json=await LiveRequest(HttpMethod.Get,"region",null,ct).ConfigureAwait(false); var region=(string)json["region"]; if(string.IsNullOrWhiteSpace(region))throw new InvalidOperationException("X returned an invalid recommended region."); return region.Trim();
  }
  internal async Task<SourceChoice> CreateSource(string name, string region, CancellationToken ct) { if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Source name is required.", nameof(name)); if(string.IsNullOrWhiteSpace(region))throw new ArgumentException("Source region is required.",nameof(region));
   // A missing name in the response falls back to the trimmed requested name, and the returned id
   // is trimmed as well.
   var json = await LiveRequest(HttpMethod.Post, "users/{user}/sources", new JObject { new JProperty("name", name.Trim()), new JProperty("region", region.Trim()) }, ct).ConfigureAwait(false); var source = json["source"] as JObject; var id = (string)source?["id"]; if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("X returned an invalid source response."); var activeToken = source["is_stream_active"]; bool? active = activeToken != null && activeToken.Type == JTokenType.Boolean ? (bool?)activeToken : null; return new SourceChoice(id.Trim(), (string)source["name"] ?? name.Trim(), active); }
  internal async Task DeleteSource(string id, CancellationToken ct) {
   if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Source ID is required.", nameof(id)); id = id.Trim();
   // The source must match by exact ordinal id exactly once and be reported as inactive. A null
   // Active value counts as not inactive, so a source with unknown state is never deleted.
   var sources = await ListSources(ct).ConfigureAwait(false); var matches = sources.Where(item => string.Equals(item.Id, id, StringComparison.Ordinal)).ToList(); if (matches.Count == 0) throw new InvalidOperationException("The selected X source is no longer available."); if (matches.Count != 1) throw new InvalidOperationException("X returned multiple entries for the selected source."); if (matches[0].Active != false) throw new InvalidOperationException(matches[0].Active == true ? "The selected X source is active. Stop its encoder before deleting it." : "X did not report the selected source as inactive. Refresh sources before deleting it.");
   // The id is escaped because it becomes a path segment.
   await LiveRequest(HttpMethod.Delete, "users/{user}/sources/" + Escape(id), null, ct).ConfigureAwait(false);
  }
  internal async Task<JObject> LiveRequest(HttpMethod method, string resource, JObject body, CancellationToken ct) {
   // Only a 401 on a GET gets one retry; writes and other errors reach the caller unchanged.
   try { return await LiveRequestCore(method, resource, body, ct).ConfigureAwait(false); } catch (LiveApiException exception) when (exception.StatusCode == 401 && method == HttpMethod.Get) { if (Central == null) throw; }
   // The rejected access token goes to the store before the request is retried once. VerifiedType
   // is carried over, because a session from the store would otherwise lose the value Identity
   // set.
   var verified = Session == null ? null : Session.VerifiedType; Session = await Central.GetAsync(ct, Session.AccessToken).ConfigureAwait(false); Session.VerifiedType = verified; ct.ThrowIfCancellationRequested(); return await LiveRequestCore(method, resource, body, ct).ConfigureAwait(false);
  }
  async Task<JObject> LiveRequestCore(HttpMethod method, string resource, JObject body, CancellationToken ct) {
   // Each call reloads the session from the account store.
   if (Central == null) throw new InvalidOperationException("Select an X Live account first."); var verified = Session == null ? null : Session.VerifiedType; Session = await Central.GetAsync(ct, null).ConfigureAwait(false); Session.VerifiedType = verified; ct.ThrowIfCancellationRequested();
   // The {user} placeholder becomes the escaped numeric user id.
   var url = StaticClass.CheckConfig("XLIVE_API", "xlive_api", "https://api.x.com/2/") + resource.Replace("{user}", Escape(Session.UserId));
   using (var request = new HttpRequestMessage(method, url)) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session.AccessToken); if (body != null) request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"); using (var response = await http.SendAsync(request, ct).ConfigureAwait(false)) {
    // Only the region resource follows a 307 redirect, and only to an absolute https URL with no
    // user info. The follow-up GET is a new request with no Authorization header, and its body is
    // parsed directly.
    if (response.StatusCode == HttpStatusCode.TemporaryRedirect && resource == "region") { var location = response.Headers.Location; if (location == null || !location.IsAbsoluteUri || location.Scheme != "https" || !string.IsNullOrEmpty(location.UserInfo)) throw new InvalidOperationException("X returned an invalid region redirect."); using (var redirect = await http.GetAsync(location, ct).ConfigureAwait(false)) { if (!redirect.IsSuccessStatusCode) throw new InvalidOperationException("X region lookup failed."); return JObject.Parse(await redirect.Content.ReadAsStringAsync().ConfigureAwait(false)); } }
    // A failed read of the error body leaves it empty. Tokens, the user id, the unescaped source
    // id and the string body values are passed to ApiDiagnostics as secret values. For example,
    // with "users/{user}/sources/ab%2F1?x=1", the source id added is "ab/1".
    if (!response.IsSuccessStatusCode) { var errorBody=""; try { errorBody=await response.Content.ReadAsStringAsync().ConfigureAwait(false); } catch(Exception) {} var secrets=new List<string>{Session.AccessToken,Session.RefreshToken,Session.UserId}; var sourceMarker=resource.IndexOf("/sources/",StringComparison.Ordinal); if(sourceMarker>=0) { var sourceId=resource.Substring(sourceMarker+"/sources/".Length); var query=sourceId.IndexOf('?'); if(query>=0) sourceId=sourceId.Substring(0,query); if(sourceId.Length>0) secrets.Add(Uri.UnescapeDataString(sourceId)); } if(body!=null) foreach(var property in body.Properties()) if(property.Value.Type==JTokenType.String) secrets.Add((string)property.Value); var diagnostic=ApiDiagnostics.Describe(method.Method,resource,errorBody,secrets.ToArray()); ApiDiagnostics.Write((int)response.StatusCode,diagnostic); throw new LiveApiException((int)response.StatusCode,diagnostic); }
    // DELETE responses are not read; the caller gets an empty object.
    if (method == HttpMethod.Delete) return new JObject(); return JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
   } }
  }
  /// <summary>
  /// A 403 gets its own message; any other failure reports only its status code.
  /// </summary>
  async Task<JObject> Request(HttpMethod method,string url,Dictionary<string,string> form,string token,CancellationToken ct) { using(var request=new HttpRequestMessage(method,url)){ if(form!=null)request.Content=new FormUrlEncodedContent(form); if(token!=null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token); using(var response=await http.SendAsync(request,ct)){ if(!response.IsSuccessStatusCode) throw new InvalidOperationException(response.StatusCode==HttpStatusCode.Forbidden?"X returned HTTP 403 Forbidden. This API operation is not permitted. Account eligibility and app access need investigation.":"X API request failed (HTTP "+(int)response.StatusCode+"). Please reconnect or retry."); return JObject.Parse(await response.Content.ReadAsStringAsync()); } } }
  public void Dispose(){http.Dispose();}
 }
 /// <summary>
 /// Holds the authorization code, the PKCE verifier and the redirect URI for a single exchange.
 /// Clear sets all three to null.
 /// </summary>
 internal sealed class XLiveAuthorizationCode { internal string Code, Verifier, RedirectUri; internal void Clear(){Code=Verifier=RedirectUri=null;} }
}
