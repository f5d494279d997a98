using System;
using System.Net;
using System.Threading;
using System.IO;

namespace ZalsaTix
{

    public static class WebRequestExtensions
    {
        private const int DefaultRequestTimeout = 600000;

        public static WebResponse GetResponse(this WebRequest request)
        {
            AutoResetEvent dataReady = new AutoResetEvent(false);
            WebResponse response = null;

            AsyncCallback getResponseCallback = asynchronousResult =>
            {
                response = request.EndGetResponse(asynchronousResult);
                dataReady.Set();
            };

            request.BeginGetResponse(getResponseCallback, request);

            if (!dataReady.WaitOne(DefaultRequestTimeout))
                return null;

            return response;
        }

        public static Stream GetRequestStream(this WebRequest request)
        {
            AutoResetEvent dataReady = new AutoResetEvent(false);
            Stream stream = null;

            AsyncCallback getRequestStreamCallback = asynchronousResult =>
            {
                stream = request.EndGetRequestStream(asynchronousResult);
                dataReady.Set();
            };

            request.BeginGetRequestStream(getRequestStreamCallback, request);

            if (!dataReady.WaitOne(DefaultRequestTimeout))
                return null;

            return stream;
        }

    }
}
