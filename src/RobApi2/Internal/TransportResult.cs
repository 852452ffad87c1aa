/*
 * Wraps one HttpWebResponse for the RobApi2 transport. The body is read at most once and cached,
 * and it is read only for success codes. Success means a status code from 200 to 206 inclusive.
 * Disposing the wrapper disposes the response.
 */
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.RobApi2.Parser;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal
{
    internal class TransportResult : IDisposable
    {
        private HttpWebResponse HttpResponseMessage { get; set; }

        public TransportResult(HttpWebResponse httpResponseMessage)
        {
            this.HttpResponseMessage = httpResponseMessage;
            // Logging dereferences the response, so a null argument throws here.
            Logger.LogDebugMessage("TransportResult::HttpWebResponse", string.Format("StatusCode : {0} ({1}), StatusDescription : {2}, ", httpResponseMessage.StatusCode, (int)httpResponseMessage.StatusCode, httpResponseMessage.StatusDescription));
        }

        /// <summary>
        /// An empty or null body, which includes any non-success response, is logged and returns
        /// null instead of an AppState.
        /// </summary>
        public AppState ResultToAppState()
        {
            string resultString = ReadContent();
            if (string.IsNullOrEmpty(resultString))
            {
                Logger.LogMessage(Severity.Error, "TransportResult", "ReadContent() Failed!");
                Logger.LogMessage(Severity.Error, "TransportResult", "ReadContent()" + HttpResponseMessage.ResponseUri);
                return null;
            }

            Logger.LogDebugMessage("TransportResult", string.Format("{0}", resultString));
            return XHTMLAppStateParser.ToAppState(resultString);
        }

        private string _result;

        /// <summary>
        /// The body is cached because the response stream can be read only once. This lets
        /// ResultToAppState and ReadContent both be called on the same result, as InitialSubscribe
        /// does. Read failures are wrapped in a RobApi2Exception.
        /// </summary>
        public string ReadContent()
        {
            if (_result == null && HttpResponseMessage != null && IsSuccessStatusCode)
            {
                try
                {
                    using (Stream stream = HttpResponseMessage.GetResponseStream())
                    {
                        _result = GetStreamContent(stream);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw new RobApi2Exception("Debug", ex);
                }
            }
            return _result;
        }

        private string GetStreamContent(Stream stream)
        {
            try
            {
                StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
                return streamReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw new RobApi2Exception("Debug", ex);
            }
        }

        public TransportResult EnsureSuccessStatusCode()
        {
            if (!IsSuccessStatusCode)
            {
                throw new RobApi2Exception(string.Format("Not success! StatusCode: {0}", HttpResponseMessage.StatusCode));
            }
            return this;
        }

        /// <summary>
        /// 204 counts as success, while any 3xx, 4xx or 5xx code does not. A missing response also
        /// gives false.
        /// </summary>
        public bool IsSuccessStatusCode
        {
            get
            {
                try
                {
                    bool result = false;
                    if (HttpResponseMessage != null)
                    {
                        result = (int)HttpResponseMessage.StatusCode >= 200 && (int)HttpResponseMessage.StatusCode <= 206;
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Disposes through IDisposable and does nothing when there is no response.
        /// </summary>
        public void Dispose()
        {
            IDisposable responseMessage = HttpResponseMessage;
            if (responseMessage != null)
            {
                responseMessage.Dispose();
            }
        }
    }
}
