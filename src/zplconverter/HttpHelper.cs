/*
 * Sends plain HTTP requests: Get downloads a whole response body as bytes, and Post sends
 * form-encoded text and returns the response body as trimmed text.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace zplconverter
{
    public static class HttpHelper
    {
        #region Public Methods
        public static byte[] Get(string uri)
        {
            byte[] data = null;

            using (WebClient wc = new WebClient())
            {
                data = wc.DownloadData(uri);
            }

            return data;
        }

        public static string Post(string URI, string Parameters)
        {

            WebRequest req = WebRequest.Create(URI);
            // An empty WebProxy has no address, so the request goes straight to the host. The 5000
            // ms timeout is fixed here and does not follow any caller setting.
            req.Proxy = new WebProxy();
            req.Timeout = 5000;
            req.ContentType = "application/x-www-form-urlencoded";
            req.Method = "POST";
            // With ASCII encoding, callers must pass parameters that are already URL-encoded.
            byte[] bytes = Encoding.ASCII.GetBytes(Parameters);
            req.ContentLength = bytes.Length;
            using (Stream os = req.GetRequestStream())
            {
                os.Write(bytes, 0, bytes.Length);
            }
            WebResponse resp = req.GetResponse();
            if (resp == null)
            {
                return null;
            }
            using (resp)
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                return sr.ReadToEnd().Trim();
            }
        }
        #endregion
    }
}
