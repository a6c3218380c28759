/*
 * Acts as one browser session against the site. Every request goes through Send, which attaches
 * the stored cookies when the host matches SiteUrl's host, records Response and Body, and updates
 * the cookie jar from Set-Cookie headers. Redirects are never followed, so callers read Location
 * and issue the next Get themselves. Form rebuilds a post from the last Body, so a page must be
 * fetched before its form is submitted. Stub and ReadLog are static and do not touch the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Payment.Web.Tests
{
    /// <summary>
    /// A shopper's browser on this machine: one cookie jar, no automatic redirects, and cookies
    /// sent back to the loopback site whether or not they are marked secure.
    /// </summary>
    public class SiteClient
    {
        /// <summary>
        /// Environment variables override both base URLs; otherwise the defaults are loopback
        /// ports.
        /// </summary>
        public static readonly string SiteUrl = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080";
        public static readonly string StubUrl = Environment.GetEnvironmentVariable("STUB_URL") ?? "http://127.0.0.1:8090";
        /// <summary>
        /// The log path is relative to the test's build output directory.
        /// </summary>
        public static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/App_Data/logs/payment-web.log");

        /// <summary>
        /// UseCookies is false so the handler never manages cookies itself; the jar below does this
        /// by hand.
        /// </summary>
        private readonly HttpClient _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(3) };
        /// <summary>
        /// The jar is keyed by cookie name only. Path, domain and expiry are ignored, apart from
        /// removals.
        /// </summary>
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();

        public HttpResponseMessage Response { get; private set; }
        public string Body { get; private set; }
        /// <summary>
        /// These are the client's default headers, so anything added here goes out on every later
        /// request of this session.
        /// </summary>
        public HttpRequestHeaders Headers => _http.DefaultRequestHeaders;

        public HttpStatusCode Get(string url) => Send(new HttpRequestMessage(HttpMethod.Get, Absolute(url)));

        public HttpStatusCode Post(string url, params (string Name, string Value)[] form)
        {
            // The fields are encoded in the order given, and repeated names are kept.
            return Send(new HttpRequestMessage(HttpMethod.Post, Absolute(url)) { Content = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))) });
        }

        public HttpStatusCode Post(string url, IEnumerable<(string Name, string Value)> form) => Post(url, form.ToArray());

        /// <summary>
        /// The fields of the last page's form as a browser submits them (unchecked boxes left out),
        /// with the given fields replaced; a null value leaves the field out.
        /// </summary>
        public List<(string Name, string Value)> Form(params (string Name, string Value)[] changes)
        {
            var fields = new List<(string Name, string Value)>();
            // Only the first form on the page is used, matched non-greedily across lines. A page
            // without a form gives no fields.
            string form = Regex.Match(Body, "<form.*?</form>", RegexOptions.Singleline).Value;
            // Group 1 is the element name. For a textarea, the "text" group captures its content
            // up to the closing tag.
            foreach (Match tag in Regex.Matches(form, "<(input|textarea|select)\\b[^>]*>(?:(?<text>[^<]*)</textarea>)?"))
            {
                string name = Attribute(tag.Value, "name"), type = Attribute(tag.Value, "type");
                // The presence of "checked" anywhere in the tag counts as checked, so unchecked
                // boxes and radios are left out, as a browser would do.
                if (name == null || ((type == "checkbox" || type == "radio") && !tag.Value.Contains("checked"))) continue;
                // A textarea posts its decoded content with leading line breaks trimmed. Other
                // elements post their value attribute, or "" when it is absent, which is what a
                // select gets.
                fields.Add((name, tag.Groups[1].Value == "textarea" ? WebUtility.HtmlDecode(tag.Groups["text"].Value.TrimStart('\r', '\n')) : Attribute(tag.Value, "value") ?? ""));
            }
            // A change replaces every field of that name, including repeated ones.
            fields.RemoveAll(f => changes.Any(c => c.Name == f.Name));
            fields.AddRange(changes.Where(c => c.Value != null));
            return fields;
        }

        private static string Attribute(string tag, string name)
        {
            // Only double-quoted attributes are matched, and the first match wins.
            Match m = Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        /// <summary>The stand-in's own record, to read what a job stored in the back end.</summary>
        public static JToken Stub(string path)
        {
            // Each call uses a fresh HttpClient with no cookies and blocks on the result.
            using (var http = new HttpClient())
            {
                return JToken.Parse(http.GetStringAsync(StubUrl + path).Result);
            }
        }

        public HttpStatusCode PostRaw(string url, string body, string contentType)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, Absolute(url)) { Content = new StringContent(body, System.Text.Encoding.UTF8, contentType) });
        }

        /// <summary>
        /// Returns null when the response has no Location header.
        /// </summary>
        public string Location => Response.Headers.Location?.OriginalString;

        public static string ReadLog()
        {
            // ReadWrite sharing lets the file be read while the site still holds it open for
            // writing.
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Any URL starting with "http" is used as it is; anything else is treated as a path on
        /// SiteUrl.
        /// </summary>
        private static string Absolute(string url) => url.StartsWith("http") ? url : SiteUrl + url;

        private HttpStatusCode Send(HttpRequestMessage request)
        {
            // Only the host is compared, not the port. Absolute URLs on other hosts, such as the
            // originating site, get no cookies.
            if (request.RequestUri.Host == new Uri(SiteUrl).Host && _cookies.Count > 0)
            {
                request.Headers.Add("Cookie", string.Join("; ", _cookies.Select(c => c.Key + "=" + c.Value)));
            }
            // Blocks on the send and then on the body, so Body is always the text of the latest
            // response.
            Response = _http.SendAsync(request).Result;
            Body = Response.Content.ReadAsStringAsync().Result;
            if (Response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> setCookies))
            {
                foreach (string cookie in setCookies)
                {
                    // Only the name=value part before the first ';' is kept. For example,
                    // ".AspNet.Cookies=; path=/" gives the name ".AspNet.Cookies" and an empty
                    // value.
                    string pair = cookie.Split(';')[0];
                    int eq = pair.IndexOf('=');
                    string name = pair.Substring(0, eq).Trim(), value = pair.Substring(eq + 1);
                    // An empty value, or an expiry in 1970, removes the cookie. Any other value
                    // overwrites the previous one with that name.
                    if (value.Length == 0 || cookie.IndexOf("expires=Thu, 01 Jan 1970", StringComparison.OrdinalIgnoreCase) >= 0) _cookies.Remove(name);
                    else _cookies[name] = value;
                }
            }
            return Response.StatusCode;
        }
    }
}
