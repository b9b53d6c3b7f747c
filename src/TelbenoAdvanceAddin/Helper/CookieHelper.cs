/*
 * Expires every current session cookie of the shared service client and reports whether there were
 * any.
 */
using System.Linq;
using Telbeno.Lmo.Services;

namespace Telbeno.Lmo.Helper
{
    public static class CookieHelper
    {
        public static bool ClearSessionCookies()
        {
            var cookies = ServiceClient.Current.SessionCookies.ToList();
            cookies.ForEach(cookie => cookie.Expired = true);
            return cookies.Count > 0;
        }
    }
}
