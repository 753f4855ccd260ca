/*
 * Holds account session data, encrypted per-user storage and a registry of runtime cleanups.
 * Source selections become DPAPI-protected, base64-encoded JSON kept in the channel config.
 * LiveCleanup lets a new start wait for earlier cleanups on the same account. LiveStore keeps a
 * broadcast recovery journal per output reference and user id, and can fall back to a file without
 * the user-id suffix.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using BriviRa.Xsplit.AddinFramework;
using Newtonsoft.Json;
namespace XLive {
sealed class Session { public string AccessToken,RefreshToken,UserId,Username,DisplayName,VerifiedType;
    public string[] Scopes;
    public bool NeedsReauth;
    public DateTime ExpiresUtc;
    /// <summary>
    /// Only a verified type of "blue", in any case, allows streaming; null gives false.
    /// </summary>
    internal bool CanStream{get{return string.Equals(VerifiedType,"blue",StringComparison.OrdinalIgnoreCase);}}
    internal string StreamingUnavailable{get{
        if(CanStream)return null;
        // An empty verified type means the check mark could not be confirmed, as opposed to a
        // known non-blue account.
        if(string.IsNullOrEmpty(VerifiedType))return "X Live could not confirm this account's blue check mark. Refresh account before streaming.";
        return "Streaming is unavailable for this account. X requires a Premium subscription with a blue check mark. After activation, refresh account.";
    }}
}
static class OutputStorage {
    internal static string PathFor(string key){
        // The key must be 32 hex digits with no hyphens, and it is rewritten in lower-case "N"
        // form so case variants share one file.
        Guid g; if(!Guid.TryParseExact(key,"N",out g))throw new InvalidOperationException("Invalid X Live output reference.");
        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"XSplit","XLive",g.ToString("N")+".dat");
    }
}
sealed class SourceSelection { public string UserId,Id,Name;
    internal static string Encode(string userId,string id,string name){
        if(string.IsNullOrWhiteSpace(userId)||string.IsNullOrWhiteSpace(id))throw new InvalidOperationException("Select an X source for the connected account.");
        var bytes=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new SourceSelection{UserId=userId,Id=id,Name=name}));
        // CurrentUser scope means only the same Windows user can decode the value.
        return Convert.ToBase64String(ProtectedData.Protect(bytes,null,DataProtectionScope.CurrentUser));
    }
    internal static SourceSelection Decode(string value){
        if(string.IsNullOrEmpty(value))return null;
        try{var r=JsonConvert.DeserializeObject<SourceSelection>(Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value),null,DataProtectionScope.CurrentUser)));
            if(r==null||string.IsNullOrWhiteSpace(r.UserId)||string.IsNullOrWhiteSpace(r.Id))throw new FormatException();return r;
        }catch(Exception ex){if(!(ex is FormatException)&&!(ex is CryptographicException)&&!(ex is JsonException))throw;throw new InvalidOperationException("The saved X source could not be read. Open X Live properties and select the source again.");}
    }
}
static class LiveCleanup {
    static readonly System.Collections.Concurrent.ConcurrentDictionary<LiveRuntime,Task> pending=new System.Collections.Concurrent.ConcurrentDictionary<LiveRuntime,Task>();
    internal static async Task WaitFor(string account){
        // Snapshots matching tasks; with none pending it returns at once.
        var tasks=pending.Where(item=>item.Key.Account==account).Select(item=>item.Value).ToArray(); if(tasks.Length==0)return;
        var completion=Task.WhenAll(tasks); var first=await Task.WhenAny(completion,Task.Delay(TimeSpan.FromSeconds(35))).ConfigureAwait(false);
        if(!ReferenceEquals(first,completion))throw new InvalidOperationException("The previous X stream is still stopping. Try again shortly.");
        // Awaiting again rethrows any cleanup failure to the starting caller.
        await completion.ConfigureAwait(false);
    }
    internal static void Track(LiveRuntime runtime,Task task){
        pending[runtime]=task;
        // Reading Exception marks a faulted task as observed, and the entry is removed whatever
        // the outcome.
        task.ContinueWith(delegate(Task done){var ignored=done.Exception;Task removed;pending.TryRemove(runtime,out removed);},CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
    }
}
sealed class LiveJournal { public string UserId,SourceId,BroadcastId,Pending; public long AttemptStartedMs; }
sealed class LiveStore {
    private readonly string path,legacyPath,userId;
    internal LiveStore(string account,string userId){
        // The user id becomes part of a file name, so only ASCII digits are accepted; "123" gives
        // "<guid>.dat.live.123".
        if(string.IsNullOrEmpty(userId)||userId.Any(c=>c<'0'||c>'9'))throw new InvalidOperationException("X returned an invalid account identifier.");
        this.userId=userId;legacyPath=OutputStorage.PathFor(account)+".live";path=legacyPath+"."+userId;
    }
    internal LiveJournal Load(){
        var source=File.Exists(path)?path:File.Exists(legacyPath)?legacyPath:null;
        if(source==null)return new LiveJournal{UserId=userId};
        var parsed=JsonConvert.DeserializeObject<LiveJournal>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(source),null,DataProtectionScope.CurrentUser)));
        if(parsed==null)throw new InvalidOperationException("The saved X broadcast recovery record could not be read.");
        // A legacy file from another account is ignored in favour of a fresh journal, but a
        // mismatch in the per-user file is an error.
        if(parsed.UserId!=userId){if(source==path)throw new InvalidOperationException("The X broadcast recovery record does not match this account.");return new LiveJournal{UserId=userId};}
        return parsed;
    }
    internal void Save(LiveJournal journal){
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var data=ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(journal)),null,DataProtectionScope.CurrentUser);
        // Writing a temporary file first means an interrupted save leaves the previous journal in
        // place.
        File.WriteAllBytes(path+".tmp",data);
        if(File.Exists(path))File.Replace(path+".tmp",path,null);else File.Move(path+".tmp",path);
    }
}
}
