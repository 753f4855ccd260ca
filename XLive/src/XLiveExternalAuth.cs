/*
 * Runs X's OAuth 2.0 authorization-code sign-in with PKCE in the system browser. AuthorizeAsync
 * makes a random verifier and state and derives the S256 challenge. It opens the authorize page
 * with a redirect to a listener on a free loopback port, then accepts one connection after another
 * until a request for /callback carries the matching state. It returns that request's code with
 * the verifier and redirect URI, which the token exchange must send unchanged. Cancelling stops
 * the listener, and the finally block stops it on every other exit too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BriviRa.Xsplit.AddinFramework;
using BriviRa.Xsplit.AddinFramework.Classes;

namespace XLive {
/// <summary>
/// X's OAuth 2.0 authorization with PKCE in the system browser: X sends the browser back to a
/// one-time listener on the loopback address, which takes the code. The token exchange follows in
/// XApi.Exchange with the verifier kept here.
/// </summary>
internal static class XLiveExternalAuth {
    internal const string ClientId="YOUR_CLIENT_ID";
    private const string Scopes="users.read tweet.read broadcast.read broadcast.write offline.access";
    /// <summary>
    /// Opens X's authorization page and waits for the browser to return; the dialog comes back to
    /// the front once it has. Throws InvalidOperationException when the user declines.
    /// </summary>
    internal static async Task<XLiveAuthorizationCode> AuthorizeAsync(Form dialog,CancellationToken ct){
        // 32 random bytes give a 43-character verifier (44 base64 characters less one '='), inside
        // PKCE's 43 to 128 range; 16 bytes give a 22-character state.
        string verifier=RandomText(32),state=RandomText(16),challenge;
        // The S256 challenge is the base64url of the SHA-256 of the verifier's ASCII bytes; X sees
        // only this, and the verifier goes with the exchange.
        using(var sha=SHA256.Create())challenge=Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        // Port 0 lets the system pick a free port; the real port is read from LocalEndpoint once
        // the listener has started.
        var listener=new TcpListener(IPAddress.Loopback,0);
        listener.Start();
        try{
            string redirect="http://127.0.0.1:"+((IPEndPoint)listener.LocalEndpoint).Port+"/callback";
            Utils.OpenLinkInBrowser(StaticClass.CheckConfig("XLIVE_AUTHORIZE","xlive_authorize","https://x.com/i/oauth2/authorize")+
                "?response_type=code&client_id="+E(ClientId)+"&redirect_uri="+E(redirect)+"&scope="+E(Scopes)+
                "&state="+E(state)+"&code_challenge="+E(challenge)+"&code_challenge_method=S256");
            // Stopping the listener on cancel makes the pending accept fail, which the filter
            // below turns into OperationCanceledException; an accept failure without cancellation
            // propagates as it is.
            using(ct.Register(listener.Stop)){
                for(;;){
                    TcpClient client;
                    try{client=await listener.AcceptTcpClientAsync().ConfigureAwait(false);}
                    catch(Exception)when(ct.IsCancellationRequested){throw new OperationCanceledException(ct);}
                    using(client){
                        var stream=client.GetStream();
                        var reader=new StreamReader(stream,Encoding.ASCII);
                        // Only the request line is used: "GET /callback?state=s&code=c HTTP/1.1"
                        // splits so that the second item is the target, and a closed connection
                        // gives an empty target.
                        var request=(await reader.ReadLineAsync().ConfigureAwait(false)??"").Split(' ');
                        // Reads past the headers up to the blank line, or to end of stream, before
                        // replying.
                        while(!string.IsNullOrEmpty(await reader.ReadLineAsync().ConfigureAwait(false))){}
                        var target=request.Length>1?request[1]:"";
                        // For the example target, q is 9, the path is "/callback" and the query is
                        // "state=s&code=c".
                        int q=target.IndexOf('?');
                        var query=Parse(q<0?"":target.Substring(q+1));
                        // Anything but the callback carrying this sign-in's state (a stray request
                        // or an older sign-in's redirect) is answered and ignored.
                        if((q<0?target:target.Substring(0,q))!="/callback"||Get(query,"state")!=state){await Respond(stream,404,"Not found.").ConfigureAwait(false);continue;}
                        // A missing or empty code counts as a refusal: the browser still gets a
                        // 200 page saying so, and then the exception ends the wait.
                        var code=Get(query,"code");
                        await Respond(stream,200,code==null?"X Live was not authorized. You can close this window.":"X Live is authorized. You can close this window and return to Broadcaster.").ConfigureAwait(false);
                        if(code==null)throw new InvalidOperationException("X Live was not authorized. Select the account again to retry.");
                        // After ConfigureAwait(false) this runs off the UI thread, so Activate is
                        // posted to the dialog's thread; a disposed dialog is skipped.
                        if(!dialog.IsDisposed)dialog.BeginInvoke(new Action(dialog.Activate));
                        return new XLiveAuthorizationCode{Code=code,Verifier=verifier,RedirectUri=redirect};
                    }
                }
            }
        }finally{listener.Stop();}
    }
    private static string E(string value){return Uri.EscapeDataString(value);}
    private static string RandomText(int bytes){var data=new byte[bytes];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(data);return Base64Url(data);}
    private static string Base64Url(byte[] data){return Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');}
    private static Dictionary<string,string> Parse(string query){
        var values=new Dictionary<string,string>();
        // Pairs with no '=' or an empty name are dropped, a repeated name keeps its last value,
        // and '+' becomes a space in values only, so "a=1&b&=x&a=2" gives just a=2.
        foreach(var pair in query.Split('&')){int eq=pair.IndexOf('=');if(eq>0)values[Uri.UnescapeDataString(pair.Substring(0,eq))]=Uri.UnescapeDataString(pair.Substring(eq+1).Replace('+',' '));}
        return values;
    }
    /// <summary>
    /// Absent and empty values both come back as null.
    /// </summary>
    private static string Get(Dictionary<string,string> values,string key){string value;return values.TryGetValue(key,out value)&&value.Length>0?value:null;}
    /// <summary>
    /// Any status other than 200 gets the reason "Not Found". The text is HTML-encoded,
    /// Content-Length counts UTF-8 bytes, and the connection closes after the reply.
    /// </summary>
    private static async Task Respond(Stream stream,int status,string text){
        var body=Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>X Live</title></head><body><p>"+WebUtility.HtmlEncode(text)+"</p></body></html>");
        var head=Encoding.ASCII.GetBytes("HTTP/1.1 "+status+(status==200?" OK":" Not Found")+"\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head,0,head.Length).ConfigureAwait(false);
        await stream.WriteAsync(body,0,body.Length).ConfigureAwait(false);
    }
}
}
