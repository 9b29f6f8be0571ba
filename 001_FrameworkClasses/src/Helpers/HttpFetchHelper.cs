using System;
using System.IO;
using System.Net;
using System.Text;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// HTTP(S) POST requests with basic credentials, returning a JSON object or the raw response.
    /// </summary>
    public static class HttpFetchHelper
    {
        /// <summary>The status code handed out when no response was received (server unreachable, timeout).</summary>
        private const int NoResponseStatusCode = -1;

        /// <summary>Posts an empty request and returns the response body as bytes.</summary>
        /// <param name="url">The address to post to.</param>
        /// <param name="preAuthenticate">True to send the credentials with the request; false to send them only when the server asks (HTTP 401 challenge).</param>
        /// <param name="mediaType">The response's Content-Type header as sent (parameters included), or null.</param>
        /// <param name="statusCode">The HTTP status code, or -1 when no response was received (server unreachable, timeout).</param>
        /// <param name="timeout">The time allowed for getting the response.</param>
        /// <param name="readWriteTimeout">The time allowed for each read or write.</param>
        /// <param name="username">The user name; null or empty sends no credentials.</param>
        /// <param name="password">The password.</param>
        /// <returns>The response body (also for error statuses), or null when there was no response.</returns>
        public static byte[] PostContentBinary(string url, bool preAuthenticate, out string mediaType, out int statusCode, TimeSpan timeout, TimeSpan readWriteTimeout, string username, string password)
        {
            HttpWebRequest request = CreatePostRequest(new Uri(url), 0, null, timeout, readWriteTimeout, username, password, null, preAuthenticate);
            mediaType = null;
            statusCode = NoResponseStatusCode;

            HttpWebResponse response = GetResponse(request, out Exception _);
            if (response == null)
                return null;

            using (response)
            using (Stream responseStream = response.GetResponseStream())
            using (MemoryStream content = new MemoryStream())
            {
                statusCode = (int)response.StatusCode;
                mediaType = response.ContentType;
                responseStream.CopyTo(content);
                return content.ToArray();
            }
        }

        /// <summary>Posts data and reads the JSON response into an object.</summary>
        /// <typeparam name="T">The type of the response object.</typeparam>
        /// <param name="exception">What went wrong, or null on success.</param>
        /// <param name="successful">True when the server answered with a 2xx status and the body was read into an object.</param>
        /// <param name="httpStatusCode">The HTTP status code, or -1 when no response was received (server unreachable, timeout).</param>
        /// <param name="serverTimeUtc">The server's time of the request (its Date header), or the local time (UTC) when the server sent none.</param>
        /// <param name="uri">The address to post to.</param>
        /// <param name="postDataLength">The number of bytes <paramref name="postDataProvider"/> writes.</param>
        /// <param name="contentType">The Content-Type of the posted data.</param>
        /// <param name="timeout">The time allowed for getting the response.</param>
        /// <param name="readWriteTimeout">The time allowed for each read or write.</param>
        /// <param name="postDataProvider">Writes the posted data into the request stream.</param>
        /// <param name="username">The user name for basic authentication; null or empty sends no credentials.</param>
        /// <param name="password">The password.</param>
        /// <param name="agent">The User-Agent header, or null.</param>
        /// <returns>The response object, or default(T) when not successful.</returns>
        public static T StreamPostRestCall<T>(out Exception exception, out bool successful, out int httpStatusCode, out DateTime serverTimeUtc, Uri uri, int postDataLength, string contentType, TimeSpan timeout, TimeSpan readWriteTimeout, FetchHelperFillStreamDelegate postDataProvider, string username, string password, string agent = null)
        {
            successful = false;
            httpStatusCode = NoResponseStatusCode;
            serverTimeUtc = DateTime.UtcNow;

            try
            {
                HttpWebRequest request = CreatePostRequest(uri, postDataLength, contentType, timeout, readWriteTimeout, username, password, agent, true);
                using (Stream requestStream = request.GetRequestStream())
                {
                    postDataProvider?.Invoke(requestStream);
                }

                HttpWebResponse response = GetResponse(request, out exception);
                if (response == null)
                    return default(T);

                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
                {
                    httpStatusCode = (int)response.StatusCode;
                    DateTime date;
                    if (DateTime.TryParse(response.Headers[HttpResponseHeader.Date], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out date))
                        serverTimeUtc = date;

                    if (exception != null)
                        return default(T);

                    T result = reader.ReadToEnd().FromJson<T>();
                    successful = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                exception = e;
                return default(T);
            }
        }

        private static HttpWebRequest CreatePostRequest(Uri uri, int postDataLength, string contentType, TimeSpan timeout, TimeSpan readWriteTimeout, string username, string password, string agent, bool preAuthenticate)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentLength = postDataLength;
            request.ContentType = contentType;
            request.Timeout = (int)timeout.TotalMilliseconds;
            request.ReadWriteTimeout = (int)readWriteTimeout.TotalMilliseconds;
            request.UserAgent = agent;

            if (!string.IsNullOrEmpty(username))
            {
                if (preAuthenticate)
                    request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
                else
                    request.Credentials = new NetworkCredential(username, password);
            }

            return request;
        }

        /// <summary>Gets the response; an error status still hands out its response (with the WebException), no response gives null.</summary>
        private static HttpWebResponse GetResponse(HttpWebRequest request, out Exception exception)
        {
            try
            {
                exception = null;
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                exception = e;
                return e.Response as HttpWebResponse;
            }
        }
    }
}
