/*
 * Finds a dashboard's browser address by asking the local SimHub web server for its template list
 * and matching the dashboard name. The three-argument Resolve checks the port, gets the JSON
 * through the supplied delegate, walks groups and items and builds a Dash# link from the first
 * matching item's code. The two-argument overload supplies the HTTP fetch with short timeouts and
 * a size bound. Every failure surfaces as an exception rather than a null result.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core {
    /// <summary>
    /// Converts a local SimHub web port and a configured dashboard name
    /// into the browser address of that dashboard.
    /// </summary>
    public static class PitwallBrowserLink {
        public static Uri Resolve(int port, string dashboardName, Func<Uri, string> fetch) {
            if (port < 1 || port > 65535) {
                throw new InvalidDataException("Ongeldige SimHub-webpoort.");
            }
            Uri root = new Uri("http://127.0.0.1:" + port + "/");
            string json = fetch(new Uri(root, "DashTemplates/List"));
            // Rejects a missing body or one over 1 MiB, the same limit set as MaxJsonLength on the
            // next line.
            if (json == null || json.Length > 1048576) {
                throw new InvalidDataException("Ongeldige dashboardlijst.");
            }
            var document = new JavaScriptSerializer { MaxJsonLength = 1048576 }.DeserializeObject(json) as Dictionary<string, object>;
            object values;
            // Expected shape: a top-level object whose ShownItemsNoFilter list holds groups, each
            // with a Value list of items carrying Name and Code.
            if (document == null || !document.TryGetValue("ShownItemsNoFilter", out values) || !(values is System.Collections.IEnumerable)) {
                throw new InvalidDataException("Deze webpoort geeft geen SimHub-dashboardlijst terug.");
            }
            foreach (object group in (System.Collections.IEnumerable)values) {
                var entry = group as Dictionary<string, object>;
                object items;
                // Groups that are not objects or lack a Value list are skipped rather than failing
                // the whole lookup.
                if (entry == null || !entry.TryGetValue("Value", out items) || !(items is System.Collections.IEnumerable)) {
                    continue;
                }
                foreach (object item in (System.Collections.IEnumerable)items) {
                    var candidate = item as Dictionary<string, object>;
                    object name, code;
                    // Name must equal dashboardName exactly (ordinal, case-sensitive); Code must
                    // be a string of 1 to 2047 characters; anything else is skipped.
                    if (candidate == null || !candidate.TryGetValue("Name", out name) || !candidate.TryGetValue("Code", out code) || !string.Equals(name as string, dashboardName, StringComparison.Ordinal) || !(code is string) || ((string)code).Length == 0 || ((string)code).Length >= 2048) {
                        continue;
                    }
                    return new Uri(root, "Dash#" + Uri.EscapeDataString((string)code));
                }
            }
            // Reached when nothing matched, including an empty list.
            throw new InvalidDataException("Deze pitwall staat nog niet in de SimHub-webbibliotheek. Controleer Dash Studio en de webpoort.");
        }

        public static Uri Resolve(int port, string dashboardName) {
            return Resolve(port, dashboardName, uri => {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = null;
                // With redirects off, a 3xx answer comes back as the response, and the status
                // check below rejects it instead of following it elsewhere.
                request.AllowAutoRedirect = false;
                // Both the connection and reads give up after three seconds.
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var output = new MemoryStream()) {
                    if (response.StatusCode != HttpStatusCode.OK) {
                        throw new IOException("SimHub-webserver niet bereikbaar.");
                    }
                    // The 1048576 limit matches the size check in the other overload; the bytes
                    // are decoded as UTF-8.
                    using (var input = response.GetResponseStream()) ContentUpdateClient.CopyBounded(input, output, 1048576L);
                    return Encoding.UTF8.GetString(output.ToArray());
                }
            });
        }
    }
}
