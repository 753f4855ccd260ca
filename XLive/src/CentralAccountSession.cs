using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using BriviRa.Xsplit.AddinFramework;

namespace XLive {
/// <summary>
/// One X account as the host stores it centrally for every X Live output. Read gives the stored
/// session; GetAsync also renews stale tokens through the refresh grant and stores them back, so
/// all outputs of the account use the newest tokens.
/// </summary>
internal sealed class CentralAccountSession {
    internal const string Service="xlive";
    private const string Reauth="Your X Live authorization has expired. Select the X Live account and authorize it again.";
    /// <summary>
    /// X hands out a new refresh token with each refresh and retires the old one, so the
    /// refreshes of one account run one at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string,SemaphoreSlim> refreshing=new ConcurrentDictionary<string,SemaphoreSlim>();
    private readonly IAddinHost host;
    internal string UserId{get;private set;}
    internal CentralAccountSession(IAddinHost host,string userId){this.host=host;UserId=userId;}
    /// <summary>
    /// Throws InvalidOperationException when the host keeps no such account. An account the
    /// service refused to refresh, or an expired one without a refresh token, reads NeedsReauth.
    /// </summary>
    internal Session Read(){
        var store=host as IAuthAccountRefreshHost;
        if(store==null)throw new InvalidOperationException("X Live requires a newer Broadcaster build with central authentication.");
        var details=string.IsNullOrEmpty(UserId)?null:store.GetAuthAccountDetails(Service,UserId);
        if(details==null||string.IsNullOrEmpty(details.AccessToken))throw new InvalidOperationException("The X Live account is no longer stored. Select or authorize an account again.");
        return new Session{AccessToken=details.AccessToken,RefreshToken=details.RefreshToken,UserId=UserId,Username=details.Username,DisplayName=details.DisplayName,
            Scopes=(details.Scopes??"").Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries),ExpiresUtc=details.ExpiresUtc,
            NeedsReauth=details.NeedsReauth||string.IsNullOrEmpty(details.RefreshToken)&&details.ExpiresUtc<=DateTime.UtcNow};
    }
    /// <summary>
    /// Refreshes when the stored access token expires within a minute or is the one X just
    /// refused (staleAccessToken); a token another output renewed meanwhile is used as it is.
    /// </summary>
    internal async Task<Session> GetAsync(CancellationToken ct,string staleAccessToken){
        var gate=refreshing.GetOrAdd(UserId??"",key=>new SemaphoreSlim(1,1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try{
            var session=Read();
            if(session.NeedsReauth)throw new InvalidOperationException(Reauth);
            if(session.AccessToken!=staleAccessToken&&session.ExpiresUtc>DateTime.UtcNow.AddMinutes(1))return session;
            AuthAccountDetails fresh;
            try{fresh=await new XLiveAuthTokenProvider().RefreshAsync(session.RefreshToken,ct).ConfigureAwait(false);}
            catch(InvalidOperationException){
                // X refused the refresh token: the account stays stored but must be authorized again.
                Store(session,session.AccessToken,session.RefreshToken,session.ExpiresUtc,string.Join(" ",session.Scopes),true);
                throw new InvalidOperationException(Reauth);
            }
            if(!Store(session,fresh.AccessToken,fresh.RefreshToken??session.RefreshToken,fresh.ExpiresUtc,fresh.Scopes??string.Join(" ",session.Scopes),false))
                throw new InvalidOperationException("The X Live account could not be saved. Please try again.");
            return Read();
        }finally{gate.Release();}
    }
    private bool Store(Session session,string access,string refresh,DateTime expiresUtc,string scopes,bool needsReauth){
        var store=host as IAuthAccountHost;
        return store!=null&&store.StoreAuthAccountDetails(Service,UserId,session.Username,session.DisplayName,access,refresh,null,needsReauth,DateTime.UtcNow,expiresUtc,scopes);
    }
}
}
