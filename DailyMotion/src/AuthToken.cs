/*
 * Converts a parsed token response into an AuthToken holding the access token, its expiry value
 * and refresh token, throwing instead when the response is null or unsuccessful.
 */
using DailyMotion.ApiBase;
using DailyMotion.ApiMethods;
using System;

namespace DailyMotion
{
    public class AuthToken
    {
        public string access_token;
        public int expires_in;
        public string refresh_token;

        public static AuthToken FromJsonToken(AuthTokenJson jsonToken)
        {
            Exception error;
            if (ResponseHelper.IsNullOrUnsuccessful(jsonToken, out error))
            {
                // The helper may report failure with no exception, so an ArgumentException is
                // thrown then, ensuring no AuthToken is ever built from a failed response.
                throw error ?? new ArgumentException();
            }

            return new AuthToken() { access_token = jsonToken.access_token, expires_in = jsonToken.expires_in, refresh_token = jsonToken.refresh_token };
        }
    }
}
