// Stand-in for the maker's Jaltelio.Common.Logic library: plain HTTP requests, bodies sent as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Jaltelio.Common.Logic.SoftwareAccessHelper
{
    public static class LocalWebRequest
    {
        public static string GetRequest(string url, int timeoutMs = 10000, Dictionary<string, string> headers = null, bool useDefaultCredentials = false)
        {
            var request = Create(url, "GET", timeoutMs, headers, useDefaultCredentials);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool PostRequestAsync(string url, ref int statusCode, ref Exception exception, int timeoutMs, object body, Dictionary<string, string> headers = null)
        {
            try
            {
                var request = Create(url, "POST", timeoutMs, headers, false);
                request.ContentType = "application/json";
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    statusCode = (int)response.StatusCode;
                    return statusCode >= 200 && statusCode < 300;
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                statusCode = (int)response.StatusCode;
                exception = e;
                return false;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        public static bool PostRequestAsync(string url, Dictionary<string, string> headers, object body)
        {
            int statusCode = 0;
            Exception exception = null;
            return PostRequestAsync(url, ref statusCode, ref exception, 10000, body, headers);
        }

        private static HttpWebRequest Create(string url, string method, int timeoutMs, Dictionary<string, string> headers, bool useDefaultCredentials)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.UseDefaultCredentials = useDefaultCredentials;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers[header.Key] = header.Value;
            }
            return request;
        }
    }
}
