using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;
using Newtonsoft.Json.Linq;

namespace XLive {
/// <summary>
/// X's refresh grant for the centrally stored X Live accounts (a public PKCE client, no secret).
/// </summary>
internal sealed class XLiveAuthTokenProvider : IAuthTokenProvider {
    /// <summary>
    /// A refusal (HTTP 400 or 401) is an InvalidOperationException; any other failure is an
    /// HttpRequestException, which leaves the stored account as it is.
    /// </summary>
    public async Task<AuthAccountDetails> RefreshAsync(string refreshToken,CancellationToken ct){
        var form=new Dictionary<string,string>{{"grant_type","refresh_token"},{"refresh_token",refreshToken??""},{"client_id",XLiveExternalAuth.ClientId}};
        using(var http=new HttpClient{Timeout=TimeSpan.FromSeconds(25)})
        using(var response=await http.PostAsync(StaticClass.CheckConfig("XLIVE_API","xlive_api","https://api.x.com/2/")+"oauth2/token",new FormUrlEncodedContent(form),ct).ConfigureAwait(false)){
            if(response.StatusCode==HttpStatusCode.BadRequest||response.StatusCode==HttpStatusCode.Unauthorized)throw new InvalidOperationException("X refused the saved authorization.");
            if(!response.IsSuccessStatusCode)throw new HttpRequestException("X token refresh failed (HTTP "+(int)response.StatusCode+").");
            var token=JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            int? expires=(int?)token["expires_in"];
            if(string.IsNullOrWhiteSpace((string)token["access_token"])||expires==null||expires.Value<=0)throw new HttpRequestException("X returned an invalid token response.");
            return new AuthAccountDetails{AccessToken=(string)token["access_token"],RefreshToken=(string)token["refresh_token"],Scopes=(string)token["scope"],
                IssuedUtc=DateTime.UtcNow,ExpiresUtc=DateTime.UtcNow.AddSeconds(expires.Value)};
        }
    }
}
}
