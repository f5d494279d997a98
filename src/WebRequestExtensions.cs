/*
 * Adds blocking GetResponse and GetRequestStream to WebRequest. Each one starts the Begin call,
 * then waits on an AutoResetEvent that the completion callback sets after storing the result or
 * the exception. Each wait lasts at most DefaultRequestTimeout; after that, null is returned.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;
using System.Runtime.ExceptionServices;

namespace ZalsaTix
{

    public static class WebRequestExtensions
    {
        /// <summary>
        /// Ten minutes in milliseconds, shared by both waits.
        /// </summary>
        private const int DefaultRequestTimeout = 600000;

        public static WebResponse GetResponse(this WebRequest request)
        {
            AutoResetEvent dataReady = new AutoResetEvent(false);
            WebResponse response = null;
            Exception error = null;

            AsyncCallback getResponseCallback = asynchronousResult =>
            {
                try
                {
                    response = request.EndGetResponse(asynchronousResult);
                }
                catch (Exception e)
                {
                    error = e;
                }
                // Set runs after both success and failure, so the waiting thread wakes as soon as
                // the End call returns.
                dataReady.Set();
            };

            request.BeginGetResponse(getResponseCallback, request);

            // On timeout this returns null, so callers must check for it. A captured exception is
            // rethrown through ExceptionDispatchInfo, which keeps its original stack trace.
            if (!dataReady.WaitOne(DefaultRequestTimeout))
                return null;
            if (error != null)
                ExceptionDispatchInfo.Throw(error);

            return response;
        }

        public static Stream GetRequestStream(this WebRequest request)
        {
            AutoResetEvent dataReady = new AutoResetEvent(false);
            Stream stream = null;
            Exception error = null;

            AsyncCallback getRequestStreamCallback = asynchronousResult =>
            {
                try
                {
                    stream = request.EndGetRequestStream(asynchronousResult);
                }
                catch (Exception e)
                {
                    error = e;
                }
                dataReady.Set();
            };

            request.BeginGetRequestStream(getRequestStreamCallback, request);

            // Same contract as GetResponse: null on timeout, otherwise the original exception is
            // rethrown or the stream is returned.
            if (!dataReady.WaitOne(DefaultRequestTimeout))
                return null;
            if (error != null)
                ExceptionDispatchInfo.Throw(error);

            return stream;
        }

    }
}
