/*
 * The agent's calls to the central server: GET requests whose fields travel as the URL-encoded
 * query, and multipart/form-data uploads of a result file. Both return the response body, or
 * null after a failure that they log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace KMPUtility
{
    /// <summary>
    /// Keeps no state between calls, so one instance can serve any number of requests; a failure in
    /// either request method, including a non-success reply, ends as a null return after a flushed
    /// log line rather than an exception.
    /// </summary>
    public class KMPWebRequest
    {
        /// <summary>
        /// The member name is sent as the HTTP verb through ToString, so any member added here must
        /// be spelled exactly as the verb.
        /// </summary>
        public enum HttpRequestMethod
        {
            GET
        }

        public string BuildApiUrl(string host, int port, string scheme, string path)
        {
            return new UriBuilder(scheme, host, port, path).Uri.ToString();
        }

        public string CallRequest(string url, HttpRequestMethod method, Dictionary<string, string> data, Dictionary<string, string> headers, string contentType, CookieContainer cookieContainer)
        {
            try
            {
                // Keys and values are percent-escaped and a null value is sent as empty, so {a:"x
                // y", b:null} becomes "a=x%20y&b="; an empty dictionary leaves a bare "?" on the
                // URL, and a null one throws here and ends as a logged null.
                string query = string.Join("&", data.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "?" + query);
                request.Method = method.ToString();
                // Cookies set by one response go with later requests that share this container.
                request.CookieContainer = cookieContainer;
                return ReadResponse(request);
            }
            catch (Exception ex)
            {
                Log.LogMessage("Request to " + url + " failed: " + ex.Message, forceFlush: true);
                return null;
            }
        }

        public string SendFileWithPostRequest(string url, string filePath, Dictionary<string, string> fields)
        {
            try
            {
                // The boundary is the hex of the current tick count, so it differs from call to
                // call.
                string boundary = "----KMPBoundary" + DateTime.Now.Ticks.ToString("x");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                StringBuilder head = new StringBuilder();
                // Each field becomes its own part ahead of the file, with the value written as
                // given, not escaped.
                foreach (var field in fields)
                    head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
                // The file part is always named "file", and it carries only the file name without
                // its folder.
                head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(filePath) + "\"\r\n"
                            + "Content-Type: application/octet-stream\r\n\r\n");
                // The order is header parts, then the raw file bytes, then the closing boundary,
                // whose leading CRLF ends the file content.
                using (Stream body = request.GetRequestStream())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
                    body.Write(bytes, 0, bytes.Length);
                    bytes = File.ReadAllBytes(filePath);
                    body.Write(bytes, 0, bytes.Length);
                    bytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                    body.Write(bytes, 0, bytes.Length);
                }
                return ReadResponse(request);
            }
            catch (Exception ex)
            {
                Log.LogMessage("Upload of " + filePath + " to " + url + " failed: " + ex.Message, forceFlush: true);
                return null;
            }
        }

        /// <summary>
        /// GetResponse throws a WebException on a non-success status, which both callers catch; the
        /// reader's disposal also closes the response stream.
        /// </summary>
        private static string ReadResponse(WebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
