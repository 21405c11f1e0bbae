namespace FenvaRex.Network
{
    using System.Collections.Generic;
    using System.Net;

    using FenvaRex.Devices;

    using RenroTor;

    /// <summary>
    /// RenroTor.HTTP requests sent to a device with its address and credentials, printing into the
    /// device's row when asked to.
    /// </summary>
    internal static class HTTPWrapper
    {
        /// <summary>
        /// Sends a GET; credentialsIndex is the index of the credentials in use at return.
        /// </summary>
        public static HTTP.HttpResponseBlock SendGet(GDevice dev, string path, int timeOut, out int credentialsIndex,
            IList<HTTP.PostVariable> variables = null, bool useActivePrinter = true)
        {
            return HTTP.SendGet(dev.Address, path, timeOut, dev.Credentials, out credentialsIndex,
                useActivePrinter ? dev.ActivePrinter : null, variables);
        }

        /// <summary>
        /// Sends a POST.
        /// </summary>
        public static HTTP.HttpResponseBlock SendPost(GDevice dev, string form, IList<HTTP.PostVariable> variables, int timeout,
            bool waitForResponse = true, bool getBeforePost = false, int credentialsIndex = 0, bool useActivePrinter = false)
        {
            return HTTP.SendPost(dev.Address, form, variables, timeout, useActivePrinter ? dev.ActivePrinter : null,
                waitForResponse, getBeforePost, dev.Credentials, credentialsIndex);
        }

        /// <summary>
        /// Uploads a file as a multipart form POST.
        /// </summary>
        public static HTTP.HttpResponseBlock UploadFile(byte[] uploadData, string uploadFileName, GDevice dev, string form,
            string formInputName = null, string contentType = null, IList<HTTP.PostVariable> variables = null,
            CookieContainer cookies = null, IList<string> uploadPages = null, bool useActivePrinter = true,
            HTTP.ResponseProcessor responseProcessor = null, bool useHttp11 = false, bool sendChunked = false)
        {
            return HTTP.UploadFile(uploadData, uploadFileName, dev.Address, form, formInputName, contentType, variables,
                cookies, dev.Credentials, uploadPages, useActivePrinter ? dev.ActivePrinter : null, responseProcessor,
                useHttp11, sendChunked);
        }
    }
}
