/*
 * Sends every server request through one shared client whose cookie container holds the session,
 * resolving paths against the configured server URL. Giving a body turns a request into a
 * form-encoded POST, and web failures become TelbenoServiceException naming the path. The helpers
 * sign on, load version settings into TelbenoVcmConfiguration, fetch cited documents and delivery
 * files, and copy session cookies onto requests built elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Telbeno.Lmo.Common;
using Telbeno.Lmo.ExceptionHandler;

namespace Telbeno.Lmo.Services
{
    public class ServiceClient
    {
        public static ServiceClient Current { get; } = new ServiceClient();
        static readonly TelbenoConfiguration configuration = TelbenoConfiguration.TelbenoConfigurationInstance;
        /// <summary>
        /// Read from configuration during static initialisation, so a missing or malformed
        /// ServerUrl makes the type fail to initialise.
        /// </summary>
        static readonly Uri server = new Uri(configuration.GetSingleValue("ServerUrl"));
        readonly CookieContainer cookies = new CookieContainer();

        /// <summary>
        /// Session cookies are those without an expiry time; setting Expired gives a cookie one, so
        /// CookieHelper's cookies drop out here.
        /// </summary>
        internal IEnumerable<Cookie> SessionCookies => cookies.GetCookies(server).Cast<Cookie>().Where(cookie => cookie.Expires == DateTime.MinValue);

        public void RetrieveConfig()
        {
            // A failed request throws before ConfigLoaded is set, so the flag stays false.
            XElement vcm = XElement.Parse(Request("vcm"));
            TelbenoVcmConfiguration.Current.MinimumVersion = (string)vcm.Element("MinimumVersion");
            TelbenoVcmConfiguration.Current.UpgradeUrl = (string)vcm.Element("UpgradeUrl");
            TelbenoVcmConfiguration.Current.ConfigLoaded = true;
        }

        public void SignOn(string userId, string password) => Request("signon", Encode(new Dictionary<string, string> { { "user", userId }, { "password", password } }));

        /// <summary>
        /// Joins the settings path, the version parameter and the VersionInformation app setting
        /// into one GET path.
        /// </summary>
        public void SetSignInSettings() => Request(configuration.GetSingleValue("SignInSettings") + configuration.GetSingleValue("VersionParameter") + ConfigurationManager.AppSettings["VersionInformation"]);

        public Dictionary<string, string> GetCitedDocuments(Dictionary<string, string> citationDocuments) => Decode(Request("citeddocuments", Encode(citationDocuments)));

        public string PostDeliveryUrl(string url, string notes) => Request(url, Encode(new Dictionary<string, string> { { "notes", notes } }));

        public string GetDownloadXml(string url) => Request(url);

        /// <summary>
        /// Any SystemException becomes false; this includes TelbenoServiceException and I/O errors.
        /// </summary>
        public static bool DownloadDeliveryUrlFile(string fileName, string url)
        {
            try
            {
                File.WriteAllText(fileName, Current.Request(url));
                return true;
            }
            catch (SystemException)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the Cookie header with the session cookies that apply to the given URL, for
        /// requests not sent through Request.
        /// </summary>
        public static void AddCookies(HttpWebRequest request, string url) => request.Headers[HttpRequestHeader.Cookie] = Current.cookies.GetCookieHeader(new Uri(url));

        internal string Request(string url, string body = null)
        {
            try
            {
                // A relative path resolves against the server URL, and an absolute one such as a
                // delivery URL replaces it.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(server, url));
                request.CookieContainer = cookies;
                if (body != null)
                {
                    request.Method = "POST";
                    using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                    {
                        writer.Write(body);
                    }
                }
                // GetResponse throws WebException for error status codes as well, so those also
                // reach the catch below.
                using (WebResponse response = request.GetResponse())
                {
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            }
            catch (WebException exception)
            {
                throw new TelbenoServiceException(url + ": " + exception.Message, exception);
            }
        }

        /// <summary>
        /// Escapes keys and values and treats a null value as empty; for example, note "a&amp;b"
        /// becomes note=a%26b.
        /// </summary>
        internal static string Encode(IDictionary<string, string> values) => string.Join("&", values.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? "")));

        /// <summary>
        /// Appending "=" gives a bare key an empty value, so "flag" becomes flag with value "".
        /// Plus signs become spaces before unescaping, and a repeated key makes ToDictionary throw.
        /// </summary>
        internal static Dictionary<string, string> Decode(string text) => text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => (pair + "=").Split('=')).ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
    }
}
