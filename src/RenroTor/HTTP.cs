/*
 * Sends HTTP GET requests, URL-encoded POST requests and multipart file uploads to the host a
 * NetworkLocation describes, and copies each reply into an HttpResponseBlock holding the status,
 * the headers and the decompressed body text. Every UploadFile overload leads to the list-based
 * one. That method may first GET a series of pages through SendGet to find a working credential,
 * then builds the multipart parts, computes the exact Content-Length, and streams the body in
 * 2048-byte pieces while reporting progress through the GuiUpdater, trying the whole upload up to
 * three times. SendPost can also GET its form first and reuse the credential index that SendGet
 * reports. Null credentials and variables are replaced by shared static dummy lists so the same
 * loops run either way, and every request turns off the process-wide Expect100Continue setting.
 * SendGet and SendPost return transport failures inside the block with a mapped status, while
 * UploadFile throws them after its last attempt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Threading;
using System.Xml.Serialization;

using DorteVel;
using DorteVel.Exceptions;
using GALVITEC;
using ICSharpCode.SharpZipLib.Zip;

namespace RenroTor
{
    /// <summary>
    /// Has only static members. The dummy lists declared lower down are shared by every call on
    /// every thread, and nothing in this class writes to them.
    /// </summary>
    static class HTTP
    {
        #region Upload Methods
        /// <summary>
        /// Size of each write to the request stream during an upload, with progress recomputed
        /// after every write; a 5000-byte file goes out as writes of 2048, 2048 and 904 bytes.
        /// </summary>
        private const int UploadChunkSize = 2048;

        /// <summary>
        /// Reads the bytes of one zip entry and uploads them under the entry's Name, which becomes
        /// the filename in the multipart header; all other arguments pass through unchanged.
        /// </summary>
        public static HttpResponseBlock UploadFile(string zipFile, ZipEntry targetFile,
            NetworkLocation nl, string form, string formInputName = null, string contentType = null,
            IList<PostVariable> variables = null, CookieContainer cookies = null,
            IList<NetworkCredential> credentials = null, IList<string> uploadPages = null,
            GuiUpdater p = null, ResponseProcessor responseProcessor = null,
            bool useHttp11 = false, bool sendChunked = false)
        {
            var uploadData = IO.ReadFileFromZip(zipFile, targetFile);
            return UploadFile(uploadData, targetFile.Name, nl, form, formInputName, contentType, variables,
                cookies, credentials, uploadPages, p, responseProcessor, useHttp11, sendChunked);
        }

        /// <summary>
        /// Loads the whole file into memory before sending, and the path string exactly as given,
        /// not just its last segment, goes into the multipart filename field.
        /// </summary>
        public static HttpResponseBlock UploadFile(string uploadFileName,
            NetworkLocation nl, string form, string formInputName = null, string contentType = null,
            IList<PostVariable> variables = null, CookieContainer cookies = null,
            IList<NetworkCredential> credentials = null, IList<string> uploadPages = null,
            GuiUpdater p = null, ResponseProcessor responseProcessor = null,
            bool useHttp11 = false, bool sendChunked = false)
        {
            var uploadData = IO.ReadFileFromDisk(uploadFileName);
            return UploadFile(uploadData, uploadFileName, nl, form, formInputName, contentType, variables,
                cookies, credentials, uploadPages, p, responseProcessor, useHttp11, sendChunked);
        }
        /// <summary>
        /// Wraps one byte array in a single UploadPackage for the list overload; a null form input
        /// name or content type is filled in there with defaults.
        /// </summary>
        public static HttpResponseBlock UploadFile(byte[] uploadData, string uploadFileName,
            NetworkLocation nl, string form, string formInputName = null, string contentType = null,
            IList<PostVariable> variables = null, CookieContainer cookies = null,
            IList<NetworkCredential> credentials = null, IList<string> uploadPages = null,
            GuiUpdater p=null, ResponseProcessor responseProcessor = null,
            bool useHttp11 = false, bool sendChunked = false)
        {
            var uploads = new List<UploadPackage>(1);
            var up = new UploadPackage
            {
                UploadData = uploadData,
                UploadFileName = uploadFileName,
                FormInputName = formInputName,
                ContentType = contentType
            };
            uploads.Add(up);
            return UploadFile(uploads, nl, form, variables,
                 cookies, credentials, uploadPages, p, responseProcessor, useHttp11, sendChunked);
        }

        /// <summary>
        /// Upload file contents via an HTTP request to a particular URL with optional variable
        /// declaration and optional web authentication.
        /// </summary>
        /// <param name="uploads">Upload data packages</param>
        /// <param name="nl">Destination for the write</param>
        /// <param name="form">The URL location of the form on the server (appended to the unit address).</param>
        /// <param name="variables">Variables to send along with the upload</param>
        /// <param name="cookies">CookieContainer that will be used during the upload request/response.</param>
        /// <param name="credentials">Credentials for authenticating against a password-protected form or null if no
        /// authentication is required.</param>
        /// <param name="uploadPages">List of URL locations of the HTML pages that would display an upload form
        /// to simulate pre-upload requests.</param>
        /// <param name="p">ProgressPrinter with which to update UI</param>
        /// <param name="responseProcessor">ResponseProcessor to process response lines individually as they
        /// are returned within the body of the response.  If null, all of the response body lines will be
        /// collected and returned inside of the resulting <see cref="HttpResponseBlock"/></param>
        /// <param name="useHttp11">Use HTTP 1.1 headers for the request</param>
        /// <param name="sendChunked">If HTTP 1.1 is used, send the request in chunks</param>
        /// <returns>HttpResponseBlock containing the response body of the upload response and headers</returns>
        public static HttpResponseBlock UploadFile(IList<UploadPackage> uploads, NetworkLocation nl,
            string form, IList<PostVariable> variables = null, CookieContainer cookies = null,
            IList<NetworkCredential> credentials = null, IList<string> uploadPages = null,
            GuiUpdater p = null, ResponseProcessor responseProcessor = null,
            bool useHttp11 = false, bool sendChunked = false)
        {
            // Only the host is checked here; the scheme and port come from the NetworkLocation
            // flags further down.
            if (string.IsNullOrEmpty(nl.Host))
            {
                throw new NullReferenceException("IP address is null or empty.");
            }
            if (p == null)
                p = GuiUpdater.DummyPrinter;

            // Defaults are written back into the caller's packages and stay set after the call: an
            // empty input name becomes "file" and a null content type becomes
            // application/octet-stream.
            foreach (var u in uploads)
            {
                if (string.IsNullOrEmpty(u.FormInputName))
                    u.FormInputName = "file";
                if (u.ContentType == null)
                    u.ContentType = "application/octet-stream";
            }

            // A port of zero, one above 65535, or a set IgnorePort flag falls back to the scheme
            // default, so Port64 = 70000 with HTTPS gives 443; any other Port64 uses nl.Port.
            var port = nl.Port64 == 0 || nl.Port64 > 65535 || nl.IgnorePort ? (nl.UseHTTPS ? 443 : 80) : nl.Port;

            // Declared outside the loop so the finally block can close the response after each
            // attempt and the last block built can be returned.
            HttpWebResponse wr = null;

            HttpResponseBlock rb = null;

            // Counts whole attempts; the loop runs at most three, and each retry rebuilds the
            // request with a fresh boundary.
            int attempts = 0;
            bool uploaded;
            do
            {
                attempts++;
                uploaded = false;
                try
                {
                    Stream requestStream = null;
                    
                    // Each attempt resets the spinner and the percent before any network work.
                    p.Mode = AnimationMode.Spinner;
                    p.Percent = 0;

                    // defaultCred selects the credential used for the POST, and -1 skips the
                    // Authorization header. When upload pages are given, SendGet overwrites it
                    // through its out parameter.
                    int defaultCred = 0;
                    int pageIdx = 0;
                    // Seconds allowed for each pre-upload GET; SendGet multiplies it by 1000 for
                    // its request timeouts.
                    int Timeout = 10;

                    // The substitution happens inside the loop, so later attempts see the dummy
                    // lists already in place.
                    if (credentials == null || credentials.Count == 0)
                    {
                        defaultCred = -1;
                        credentials = DummyCredentials;
                    }
                    if (variables == null)
                    {
                        //Use a dummy variable collection to save overhead in making a general
                        //method for building the contents of the request body
                        variables = DummyVariables;
                    }

                    // HTTPS pre-upload GETs get 60 seconds instead of 10.
                    if(nl.UseHTTPS)
                        Timeout = 60; //extended timeout due to lengthy SSL negotiations

                    // Tries the upload pages in order until one returns 200 OK. SendGet reports
                    // failures as a block rather than an exception, so the code is checked here.
                    // With pages A and B: A answers 404 and B answers 200, and the upload goes
                    // ahead; A answers 401, and an HTTPException is thrown at once, which the
                    // retry handler below counts as a failed attempt. A non-OK status on the last
                    // page also throws.
                    if (uploadPages != null)
                    {
                        for (; pageIdx < uploadPages.Count; pageIdx++)
                        {
                            var resp = SendGet(nl, uploadPages[pageIdx], Timeout, credentials, out defaultCred);
                            if (resp.Code == HttpStatusCode.OK)
                                break;
                            else if (resp.Code == HttpStatusCode.Unauthorized || pageIdx == uploadPages.Count - 1)
                            {
                                throw new HTTPException(resp.Response, resp.Code);
                            } //otherwise we move on to try the next page in the list
                        }
                    }

                    var b = new UriBuilder(nl.UseHTTPS ? "https" : "http",nl.Host, port);
                    Uri nonFormuri = b.Uri;

                    b.Path = form;
                    Uri uri = b.Uri;

                    // The boundary ends with the current tick count in hex, so each attempt gets a
                    // new one; end is the closing delimiter CRLF--boundary--CRLF that follows the
                    // last part.
                    string boundary = "-------------------------" + DateTime.Now.Ticks.ToString("x");
                    byte[] end = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                    // A value of -1 removes the overall limit on getting the request stream and
                    // the response, so a long upload is not cut off. Single reads and writes are
                    // still bounded by ReadWriteTimeout and, once the stream is open, by the
                    // stream's own timeouts.
                    req.Timeout = -1; //never time out
                    req.ReadWriteTimeout = 45000;
                    // Chunked transfer needs HTTP 1.1, so sendChunked forces version 1.1 even when
                    // useHttp11 is false.
                    if (useHttp11 || sendChunked)
                        req.ProtocolVersion = HttpVersion.Version11; //Use 1.1 for chunked encoding requests
                    else
                        req.ProtocolVersion = HttpVersion.Version10; //avoids hanging response waits under 1.0

                    req.CookieContainer = cookies;
                    req.ContentType = "multipart/form-data; boundary=" + boundary;

                    req.Method = "POST";
                    // Keep-alive is tied to chunked sending, so without it each upload uses its
                    // own connection.
                    req.KeepAlive = sendChunked;
                    req.SendChunked = sendChunked;
                    // The Referer is the site root, and the User-Agent and Accept values are fixed
                    // browser-style strings sent on every upload.
                    req.Referer = (nl.UseHTTPS ? "https" : "http") + "://" + nl.Host + "/";
                    req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.3) Gecko/2008092417 Firefox/3.0.3";
                    req.Accept = "text/xml,application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
                    req.Headers.Add("Accept-Language", "en-us, en; q=0.5");
                    // Both gzip and deflate are advertised, and HttpResponseBlock decodes either
                    // one itself based on the response's Content-Encoding.
                    req.Headers.Add("Accept-Encoding", "gzip, deflate");

                    // The Basic header is sent up front. The same credential is also placed in a
                    // cache keyed to the bare host URI so the framework can answer a challenge
                    // with it.
                    if (defaultCred >= 0)
                    {
                        req.Headers.Add("Authorization", "Basic " + credentials[defaultCred].GenerateCredentialsString());
                        var cache = new CredentialCache();
                        cache.Add(nonFormuri, "Basic", credentials[defaultCred]);
                        req.Credentials = cache;
                    }

                    // This setting applies to the whole process: this request and every later one
                    // send their body without waiting for a 100 Continue reply.
                    ServicePointManager.Expect100Continue = false;

                    #region Calculate Lengths and build headers/end boundary

                    // Content-Length must equal the bytes written below: the closing delimiter,
                    // each file header plus its data, and each variable part. The header and
                    // variable parts are UTF-8 byte arrays, so their lengths are byte counts. For
                    // one 5000-byte file with a 150-byte header and no variables, the total is
                    // 5150 plus end.Length.
                    int reqLength = end.Length;
                    var fileHeaders = GenerateFileHeaders(uploads, boundary);
                    var varBytes = GenerateVariableBytes(variables, boundary);
                    for (int i = 0; i < uploads.Count; i++)
                    {
                        reqLength += uploads[i].UploadData.Length +
                            fileHeaders[i].Length;
                    }
                    for (int i = 0; i < varBytes.Count; i++)
                    {
                        reqLength += varBytes[i].Length;
                    }

                    // The computed total is declared to the server as the body size, so the write
                    // order below must produce exactly these bytes.
                    req.ContentLength = reqLength;
                    
                    #endregion

                    #region Write Request

                    try
                    {
                        // The connection is opened here, so a failure to reach the host surfaces
                        // as a WebException from this call.
                        requestStream = req.GetRequestStream();
                        // Once the stream is open, each read and write on it is limited to 30
                        // seconds.
                        requestStream.WriteTimeout = 30000;
                        requestStream.ReadTimeout = 30000;
                        int bytesSent = 0;
                        p.Percent = 0;
                        // Without a response processor the bar shows upload percent; with one it
                        // shows a spinner and a status text.
                        if (responseProcessor == null)
                        {
                            p.Text = "";
                            p.Mode = AnimationMode.Percent;
                        }
                        else
                        {
                            p.Text = "Sending Request";
                            p.Mode = AnimationMode.Spinner;
                        }
                        // Parts go out in this order: each file header followed by its data, then
                        // the variable parts, then the closing delimiter. This order matches where
                        // the header and variable builders put their leading CRLF.
                        for (int i = 0; i < uploads.Count;i++ )
                        {
                            requestStream.Write(fileHeaders[i], 0, fileHeaders[i].Length);
                            bytesSent += fileHeaders[i].Length;
                            int bytesAttempted = 0;
                            while (bytesAttempted < uploads[i].UploadData.Length)
                            {
                                // Writes at most UploadChunkSize bytes at a time and flushes after
                                // each write. With reqLength 5200 and a 150-byte header already
                                // sent, the first 2048-byte chunk sets Percent to
                                // (150+2048)/5200*100, about 42.3.
                                int buffSize = Math.Min(UploadChunkSize, uploads[i].UploadData.Length - bytesAttempted);
                                requestStream.Write(uploads[i].UploadData, bytesAttempted, buffSize);
                                requestStream.Flush();
                                bytesSent += buffSize;
                                bytesAttempted += buffSize;
                                p.Percent = (Convert.ToDouble(bytesSent) /
                                    Convert.ToDouble(reqLength)) * 100;
                                // Sleep(0) gives up the rest of the time slice so other ready
                                // threads can run between chunks.
                                Thread.Sleep(0);
                            }
                        }
                        // Each variable part begins with CRLF, which ends the data of the part
                        // before it; short values take a single pass through the inner loop.
                        for (int i = 0; i < varBytes.Count; i++)
                        {
                            int bytesAttempted = 0;
                            while (bytesAttempted < varBytes[i].Length)
                            {
                                int buffSize = Math.Min(UploadChunkSize, varBytes[i].Length - bytesAttempted);
                                requestStream.Write(varBytes[i], bytesAttempted, buffSize);
                                requestStream.Flush();
                                bytesSent += buffSize;
                                bytesAttempted += buffSize;
                                p.Percent = (Convert.ToDouble(bytesSent) /
                                    Convert.ToDouble(reqLength)) * 100;
                                Thread.Sleep(0);
                            }
                        }
                        // The closing delimiter's leading CRLF ends the last part's data.
                        requestStream.Write(end, 0, end.Length);
                        requestStream.Flush();
                    }
                    catch (WebException ex)
                    {
                        // Maps a write failure to a status: the server's status if a response came
                        // with the exception, otherwise 408 for a timeout, 401 for a protocol
                        // error and 400 for anything else. The HTTPException raised here goes to
                        // the retry handler below, so callers see it only after the last attempt.
                        HttpStatusCode code = HttpStatusCode.BadRequest;
                        HttpWebResponse currentResp = (HttpWebResponse)ex.Response;
                        if (currentResp != null)
                            code = currentResp.StatusCode;

                        string errMsg;

                        if (ex.Status == WebExceptionStatus.Timeout)
                        {
                            if (currentResp == null)
                                code = HttpStatusCode.RequestTimeout;
                            errMsg = "Timed out trying to contact unit.";
                        }
                        else if (ex.Status == WebExceptionStatus.ProtocolError)
                        {
                            if (currentResp == null)
                                code = HttpStatusCode.Unauthorized;
                            errMsg = "Unable to login to unit: " + code;
                        }
                        else
                            errMsg = "Unable to contact unit.";

                        throw new HTTPException(errMsg, ex, code);
                    }
                    finally
                    {
                        // Runs on success and on failure, so the bar reads 100 and the stream is
                        // closed before the response is requested or the attempt is retried.
                        p.Percent = 100;
                        if (requestStream != null)
                        {
                            requestStream.Close();
                            requestStream.Dispose();
                        }
                    }
                    #endregion

                    // An HTTP error status makes GetResponse throw a WebException. That exception
                    // is not mapped the way write failures are: it goes to the retry handler and,
                    // after the third attempt, reaches the caller unchanged. On success the block
                    // is built from the body, and each line goes to the response processor if one
                    // is set.
                    wr = (HttpWebResponse)req.GetResponse();
                    rb = new HttpResponseBlock(wr, responseProcessor, p);
                    uploaded = true;
                }
                catch (HTTPResponseException)
                {
                    // An HTTPResponseException is rethrown at once and never retried, since the
                    // general catch below would otherwise retry it.
                    throw;
                }
                catch
                {
                    // Attempts 1 and 2 continue, which jumps to the loop test and starts another
                    // attempt; a failure on attempt 3 is rethrown to the caller.
                    if (!uploaded && attempts < 3)
                    {
                        p.Text = "Upload failed.  Retry attempt " + attempts;
                        continue;
                    }
                    throw;
                }
                finally
                {
                    // The response is closed after every attempt. An empty block is put in rb when
                    // no response was read, so the method never returns null.
                    if (wr != null)
                        wr.Close();
                    if (rb == null)
                        rb = new HttpResponseBlock();
                }
            } while (!uploaded && attempts < 3);
            return rb;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Builds one UTF-8 part per variable: CRLF, --boundary, CRLF, a form-data
        /// Content-Disposition carrying the name, a blank line, then the value with no trailing
        /// CRLF, which the next part or the closing delimiter supplies. Name "a" with value "1"
        /// gives \r\n--B\r\nContent-Disposition: form-data; name="a"\r\n\r\n1. A null or empty list
        /// gives no parts.
        /// </summary>
        private static List<byte[]> GenerateVariableBytes(IList<PostVariable> variables, string boundary)
        {
            if (variables == null || variables.Count == 0)
            {
                //empty list
                return new List<byte[]>(0);
            }

            var varBytes = new List<byte[]>(variables.Count);
            for(int i = 0; i < variables.Count; i++)
            {
                var v = new StringBuilder();
                v.Append("\r\n");
                v.Append("--");
                v.Append(boundary);
                v.Append("\r\n");
                v.Append("Content-Disposition: form-data; name=\"");
                v.Append(variables[i].Name);
                v.Append("\"");
                v.Append("\r\n");
                v.Append("\r\n");
                v.Append(variables[i].Value);
                varBytes.Add(Encoding.UTF8.GetBytes(v.ToString()));
            }
            return varBytes;
        }

        /// <summary>
        /// Builds one UTF-8 header per upload carrying the input name, the filename and the content
        /// type, ending in a blank line so the file bytes follow directly. Only headers after the
        /// first start with CRLF, because that CRLF ends the previous file's data, while the first
        /// header opens the body with --boundary. Names are inserted exactly as given, without
        /// escaping.
        /// </summary>
        private static List<byte[]> GenerateFileHeaders(IList<UploadPackage> uploads, string boundary)
        {
            if (uploads == null || uploads.Count == 0)
            {
                //empty list
                return new List<byte[]>(0);
            }
            var fileHeaders = new List<byte[]>(uploads.Count);
            for (int i = 0; i < uploads.Count; i++)
            {
                var h = new StringBuilder();
                if (i > 0)//if not first
                    h.Append("\r\n");
                h.Append("--");
                h.Append(boundary);
                h.Append("\r\n");
                h.Append("Content-Disposition: form-data; name=\"");
                h.Append(uploads[i].FormInputName);
                h.Append("\"; filename=\"");
                h.Append(uploads[i].UploadFileName);
                h.Append("\"");
                h.Append("\r\n");
                h.Append("Content-Type: ");
                h.Append(uploads[i].ContentType);
                h.Append("\r\n");
                h.Append("\r\n");
                fileHeaders.Add(Encoding.UTF8.GetBytes(h.ToString()));
            }
            return fileHeaders;
        }
        #endregion

        #region GET Request Methods

        /// <summary>
        /// Discards the reported credential index, and the next overload supplies the dummy
        /// progress printer.
        /// </summary>
        public static HttpResponseBlock SendGet(NetworkLocation nl, string path, int timeOut,
            IList<NetworkCredential> credentials)
        {
            int index;
            return SendGet(nl, path, timeOut, credentials, out index);
        }

        public static HttpResponseBlock SendGet(NetworkLocation nl, string path, int timeOut,
            IList<NetworkCredential> credentials, out int credentialsIndex)
        {
            return SendGet(nl, path, timeOut, credentials, out credentialsIndex, GuiUpdater.DummyPrinter);
        }

        /// <summary>
        /// Sends an HTTP GET request to the specified URL.
        /// </summary>
        /// <param name="nl">Unit network location</param>
        /// <param name="path">URL path after unit IP address</param>
        /// <param name="timeOut">Timeout in seconds</param>
        /// <param name="credentials">Collection of NetworkCredentials to use; upon failure, tries each in order
        /// until successful or until all credentials are exhausted. </param>
        /// <param name="credentialsIndex">Index of credentials at time of return</param>
        /// <param name="p">ProgressPrinter object for status updating</param>
        /// <returns><c>HttpResponseBlock</c> containing the
        /// result of the GET request.</returns>
        public static HttpResponseBlock SendGet(NetworkLocation nl, string path, int timeOut,
            IList<NetworkCredential> credentials, out int credentialsIndex, GuiUpdater p)
        {
            // Passes the shared empty variable list, so no caller variables are added to the
            // query.
            return SendGet(nl, path, timeOut, credentials, out credentialsIndex, p, DummyVariables);
        }

        /// <summary>
        /// Sends an HTTP GET request to the specified URL.
        /// </summary>
        /// <param name="nl">Unit network location</param>
        /// <param name="path">URL path after unit IP address</param>
        /// <param name="timeOut">Timeout in seconds</param>
        /// <param name="credentials">Collection of NetworkCredentials to use; upon failure, tries each in order
        /// until successful or until all credentials are exhausted. </param>
        /// <param name="credentialsIndex">Index of credentials at time of return</param>
        /// <param name="p">Optional ProgressPrinter object for status updating</param>
        /// <param name="variables">Optional collection of variables to utilize as query string variables
        /// on the GET request.</param>
        /// <returns><c>HttpResponseBlock</c> containing the
        /// result of the GET request.</returns>
        public static HttpResponseBlock SendGet(NetworkLocation nl, string path, int timeOut,
            IList<NetworkCredential> credentials, out int credentialsIndex, GuiUpdater p = null,
            IList<PostVariable> variables = null)
        {
            // Tries each credential in turn against one URL and returns the first response, with
            // its body read in full. Failures are returned as a block carrying the mapped status
            // and message rather than thrown, so callers such as UploadFile and SendPost must
            // check Code. Exceptions other than HTTPException propagate after their message is
            // shown on p. credentialsIndex reports the credential used, or -1 when no credentials
            // were supplied.
            if (String.IsNullOrEmpty(nl.Host))
                throw new NullReferenceException("IP address is null or emtpy.");

            if (p == null)
                p = GuiUpdater.DummyPrinter;

            p.Mode = AnimationMode.Spinner;
            p.Text = "Sending Request";
            // Starts at 0 and is set to -1 only when the dummy list is substituted below; the loop
            // then leaves it at -1.
            credentialsIndex = 0;

            if (path == null)
                path = "";
            if (credentials == null || credentials.Count == 0)
            {
                credentialsIndex = -1;
                credentials = DummyCredentials;
            }
            if (variables == null)
            {
                variables = DummyVariables;
            }

            var port = nl.Port64 == 0 || nl.Port64 > 65535 || nl.IgnorePort ? (nl.UseHTTPS ? 443 : 80) : nl.Port;

            HttpWebResponse wr = null;
            HttpResponseBlock rb = null;
            // A leading slash is dropped before the path goes to UriBuilder, so "/cgi/status"
            // becomes "cgi/status".
            if (path.StartsWith("/"))
                path = path.Substring(1, path.Length - 1);

            var b = new UriBuilder(nl.UseHTTPS ? "https" : "http",nl.Host, port);
            Uri nonFormUri = b.Uri;
            b.Path = path;
            String varString = NetworkExtensions.GenerateVarsString(variables);
            // UriBuilder.Query returns the query with its leading '?', so Substring(1) strips it
            // before the variables are appended after '&', and the setter adds the '?' back. A
            // query of length one or less is treated as empty and replaced by the variable string.
            if (b.Query != null && b.Query.Length > 1)
                b.Query = b.Query.Substring(1) + "&" + varString;
            else
                b.Query = varString;
            Uri uri = b.Uri;
            try
            {
                // Sends one request per credential. A WebException on any credential but the last
                // closes the error response and moves on. On the last one the failure is mapped
                // and thrown as HTTPException, which the outer catch turns into the returned
                // block. With two credentials, where the first gets 401 and the second gets 200,
                // credentialsIndex ends at 1 and the 200 response is returned.
                for (int i = 0; i < credentials.Count; i++)
                {
                    // Follows the loop index only when real credentials were given, so -1 is kept
                    // in the dummy case.
                    if(credentialsIndex >= 0)
                        credentialsIndex = i;
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                    // timeOut is in seconds, so 10 gives 10000 ms both for the whole request and
                    // for each read or write.
                    req.Timeout = timeOut * 1000;
                    req.ReadWriteTimeout = timeOut * 1000;
                    req.KeepAlive = false;
                    req.ProtocolVersion = HttpVersion.Version10; //avoids issues at the unit
                    req.Method = "GET";

                    // A credential with an empty user name, such as the dummy one, sends no
                    // Authorization header.
                    if (!String.IsNullOrEmpty(credentials[i].UserName))
                    {
                        string credBase64String = credentials[i].GenerateCredentialsString();
                        req.Headers.Add("Authorization", "Basic " + credBase64String);
                        var cache = new CredentialCache();
                        cache.Add(nonFormUri, "Basic", credentials[credentialsIndex]);
                        req.Credentials = cache;
                    }

                    ServicePointManager.Expect100Continue = false;
                    
                    try 
                    {
                        wr = (HttpWebResponse)req.GetResponse();
                        break;
                    }
                    catch (WebException ex)
                    {
                        HttpWebResponse currentResp = (HttpWebResponse)ex.Response;

                        var code = HttpStatusCode.BadRequest;

                        // Only the last credential's failure is reported. The response status is
                        // used when present, otherwise 408 for a timeout, 401 for a protocol error
                        // and 400 for anything else.
                        if (i >= credentials.Count - 1) //if this is the last try...
                        {
                            if (currentResp != null)
                                code = currentResp.StatusCode;

                            string errMsg;

                            if (ex.Status == WebExceptionStatus.Timeout)
                            {
                                if (currentResp == null)
                                    code = HttpStatusCode.RequestTimeout;
                                errMsg = "Timed out trying to contact unit.";
                            }
                            else if (ex.Status == WebExceptionStatus.ProtocolError)
                            {
                                if (currentResp == null)
                                    code = HttpStatusCode.Unauthorized;
                                errMsg = "Unable to login to unit: " + code;
                            }
                            else
                                errMsg = "Unable to contact unit.";

                            if (currentResp != null)
                                currentResp.Close();
                            throw new HTTPException(errMsg, ex, code);
                        }
                        //else try the next set of credentials
                        if (currentResp != null)
                            currentResp.Close();
                    }
                }

                rb = new HttpResponseBlock(wr);
            }
            catch (HTTPException ex)
            {
                // Turns the final failure into a block whose Code is the mapped status and whose
                // Response is the error text. The finally block still runs before this return, and
                // p.Text keeps the error instead of showing OK.
                rb = new HttpResponseBlock();
                p.Text = ex.Message;
                rb.Code = ex.StatusCode;
                rb.Response = ex.Message;
                return rb;
            }
            catch (Exception ex)
            {
                p.Text = ex.Message;
                throw;
            }

            finally
            {
                // Runs on every path: closes the response once its body has been copied,
                // guarantees a non-null rb and stops the animation.
                if (wr != null)
                    wr.Close();
                if (rb == null)
                    rb = new HttpResponseBlock();
                p.Mode = AnimationMode.Static;
            }
            p.Text = "OK";
            return rb;
        }
        #endregion

        #region Post Request Methods
        /// <summary>
        /// Shared empty variable list used in place of null variables.
        /// </summary>
        private static readonly IList<PostVariable> DummyVariables = new List<PostVariable>(0);
        /// <summary>
        /// A single blank NetworkCredential at index 0, so credential loops run exactly once and,
        /// with no user name, send no Authorization header.
        /// </summary>
        private static readonly IList<NetworkCredential> DummyCredentials = InitDummyCredentials();

        private static IList<NetworkCredential> InitDummyCredentials()
        {
            var l = new List<NetworkCredential>(1);
            l.Add(new NetworkCredential());
            return l;
        }

        /// <summary>
        /// One file part of a multipart upload: its bytes, the filename and form field name written
        /// into the part header, and its content type, which starts as application/octet-stream.
        /// </summary>
        public class UploadPackage
        {
            public UploadPackage()
            {
                ContentType = "application/octet-stream";
            }
            public byte[] UploadData { get; set; }

            public string UploadFileName { get; set; }

            public string FormInputName { get; set; }

            public string ContentType { get; set; }
        }

        /// <summary>
        /// Holds the status, selected headers and body text copied out of an HttpWebResponse, so
        /// the response can be closed right after. The parameterless form reports OK with empty
        /// strings, a new empty header collection and zero length. No constructor sets
        /// LastModified.
        /// </summary>
        public class HttpResponseBlock
        {
            [DebuggerStepThrough]
            public HttpResponseBlock()
            {
                Code = HttpStatusCode.OK;
                Headers = new WebHeaderCollection();
                Server = "";
                ContentEncoding = "";
                ContentLength = 0;
                ContentType = "";
                Response = "";
            }

            /// <summary>
            /// Retrieves an HttpWebResponse object and marshals its
            /// important properties and body strings back within an
            /// HttpResponseBlock object.
            /// </summary>
            /// <param name="wr">HttpWebResponse to marshal.</param>
            [DebuggerStepThrough]
            public HttpResponseBlock(HttpWebResponse wr)
            {
                // Reads the entire body into Response in one call, and closes both the stream and
                // the reader in finally even when reading fails.
                Stream s=null;
                StreamReader r=null;
                try
                {
                    Code = wr.StatusCode;
                    Headers = wr.Headers;
                    Server = wr.Server;
                    ContentEncoding = wr.ContentEncoding;
                    ContentLength = wr.ContentLength;
                    ContentType = wr.ContentType;

                    s = wr.GetResponseStream();

                    // When Content-Encoding contains gzip or deflate, compared in lower case, the
                    // raw stream is wrapped in the matching decoder before StreamReader turns the
                    // bytes into text.
                    if (wr.ContentEncoding.ToLowerInvariant().Contains("gzip"))
                        s = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress);
                    else if (wr.ContentEncoding.ToLowerInvariant().Contains("deflate"))
                        s = new System.IO.Compression.DeflateStream(s, System.IO.Compression.CompressionMode.Decompress);

                    r = new StreamReader(s);
                    Response = r.ReadToEnd();
                }
                finally
                {
                    if (s != null)
                        s.Close();
                    if (r != null)
                        r.Close();
                }
            }
            /// <summary>
            /// Copies the same fields as the constructor above but reads the body line by line,
            /// handing each line and the progress updater to responseProcessor as it arrives.
            /// Response joins the lines with their line breaks removed, so a body "a\nb" is stored
            /// as "ab". A null response stream raises a MelleVex naming the response URI.
            /// </summary>
            [DebuggerStepThrough]
            public HttpResponseBlock(HttpWebResponse wr, ResponseProcessor responseProcessor, GuiUpdater p)
            {
                Stream s = null;
                StreamReader r = null;
                try
                {
                    Code = wr.StatusCode;
                    Headers = wr.Headers;
                    Server = wr.Server;
                    ContentEncoding = wr.ContentEncoding;
                    ContentLength = wr.ContentLength;
                    ContentType = wr.ContentType;

                    Response = "";
                    s = wr.GetResponseStream();
                    
                    if(s==null)
                        throw new MelleVex(String.Format("Null stream returned from {0}",wr.ResponseUri));

                    if (wr.ContentEncoding.ToLowerInvariant().Contains("gzip"))
                        s = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress);
                    else if (wr.ContentEncoding.ToLowerInvariant().Contains("deflate"))
                        s = new System.IO.Compression.DeflateStream(s, System.IO.Compression.CompressionMode.Decompress);
                    r = new StreamReader(s);
                    while (!r.EndOfStream)
                    {
                        var line = r.ReadLine();
                        if (responseProcessor != null)
                        {
                            responseProcessor.Invoke(line, p);
                        }
                        Response += line;
                    }
                }
                finally
                {
                    if (s != null)
                        s.Close();
                    if (r != null)
                        r.Close();
                }
            }

            public HttpStatusCode Code { get; set; }

            public string Response { get; set; }

            public WebHeaderCollection Headers { get; set; }

            public DateTime LastModified { get; set; }

            public string Server { get; set; }

            public long ContentLength { get; set; }

            public string ContentEncoding { get; set; }

            public string ContentType { get; set; }
        }

        /// <summary>
        /// Class PostVariable inclues the important variables for a POST request.
        /// </summary>
        [Serializable]
        public class PostVariable : IEqualityComparer<PostVariable>
        {
            /// <summary>
            /// The parameterless constructor starts both fields as empty strings; the two-argument
            /// one stores what it is given, null included.
            /// </summary>
            private string _name;
            private string _val;

            [DebuggerStepThrough]
            public PostVariable()
            {
                _name = "";
                _val = "";
            }

            [DebuggerStepThrough]
            public PostVariable(string n, string v)
            {
                _name = n;
                _val = v;
            }

            public String Name
            {
                get { return _name; }
                set { _name = value; }
            }

            public String Value
            {
                get { return _val; }
                set { _val = value; }
            }

            /// <summary>
            /// Return a string representing the name and value of the post variable.
            /// </summary>
            /// <returns>String representing the instance.</returns>
            public override string ToString()
            {
                // For name "a" and value "1" this returns "N:a V:1", and the hashing and equality
                // below are built on this text.
                return string.Format("N:{0} V:{1}", _name, _val);
            }

            /// <summary>
            /// Hashing and equality both go through ToString, so two variables with the same name
            /// and value are equal and hash alike, which keeps them consistent as set members or
            /// dictionary keys.
            /// </summary>
            public override int GetHashCode()
            {
                return ToString().GetHashCode();
            }

            public int GetHashCode(PostVariable pv)
            {
                return pv.GetHashCode();
            }

            /// <summary>
            /// Comparing with any other type, including a subclass of PostVariable, throws
            /// ArgumentException instead of returning false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if(obj.GetType() != typeof(PostVariable))
                    throw new ArgumentException(String.Format("Invalid comparison of PostVariable to {0}.", obj.GetType()),"obj");
                return Equals(this,(PostVariable)obj);
            }

            /// <summary>
            /// The IEqualityComparer form compares the two ToString texts, so both arguments must
            /// be non-null.
            /// </summary>
            public bool Equals(PostVariable x, PostVariable y)
            {
                return x.ToString().Equals(y.ToString());
            }    
        }

        /// <summary>
        /// Exception that carries the HTTP status behind it; SendGet copies that status into the
        /// Code of the block it returns.
        /// </summary>
        public class HTTPException : MelleVex
        {
            [DebuggerStepThrough]
            public HTTPException(string message, HttpStatusCode code)
                : base(message)
            {
                StatusCode = code;
            }

            [DebuggerStepThrough]
            public HTTPException(string message, Exception innerException, HttpStatusCode code)
                : base(message, innerException)
            {
                StatusCode = code;
            }

            public HttpStatusCode StatusCode { get; set; }
        }

        /// <summary>
        /// Subtype that UploadFile rethrows at once without retrying.
        /// </summary>
        public class HTTPResponseException : HTTPException
        {
            [DebuggerStepThrough]
            public HTTPResponseException(string message, HttpStatusCode code)
                : base(message, code){}

            [DebuggerStepThrough]
            public HTTPResponseException(string message, Exception innerException, HttpStatusCode code)
                : base(message, innerException, code){}
            }
        #endregion

        #region SSL methods
        /// <summary>
        /// Certificate check for HTTPS requests: accepts a certificate only when it passed the
        /// standard checks.
        /// </summary>
        /// <param name="sender">Sending object</param>
        /// <param name="certification">Certification information</param>
        /// <param name="chain">Chain information</param>
        /// <param name="sslPolicyErrors">Certification errors</param>
        /// <returns>Certification acceptance.</returns>
        public static bool AcceptValidCertificates(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification,
            System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // True only when there are no SSL policy errors; the signature matches the certificate
            // validation callback that ServicePointManager accepts.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        #endregion

        /// <summary>
        /// Sends an HTTP POST request to the specified URL.
        /// </summary>
        /// <param name="variables">List of PostVariable objects containing the important variables for a POST request.</param>
        /// <param name="timeout">Timeout in seconds</param>
        /// <param name="p">Optional Progress printer</param>
        /// <param name="waitForResponse">Indicates whether the application should wait during the processing of the
        /// reqeust for the response to be returned.</param>
        /// <param name="getBeforePost">Indicates whether the function will send a GET request to the 
        /// exact same destination prior to sending the POST request.  May be required for some web servers
        /// that use some form of cookie/session-based authentication.</param>
        /// <param name="credentials">Credentials for authentication on the unit.</param>
        /// <param name="credentialsIndex">Current index of the credentials for use with SendGet function.</param>
        /// <returns><c>HttpResponseBlock</c> containing the
        /// result of the POST request.</returns>
        public static HttpResponseBlock SendPost(NetworkLocation nl, String form, IList<PostVariable> variables,
            int timeout, GuiUpdater p = null, bool waitForResponse = true, bool getBeforePost = false,
            IList<NetworkCredential> credentials = null, int credentialsIndex = 0)
        {
            // Sends the variables as an ASCII application/x-www-form-urlencoded body to one form
            // URL, using only the credential at credentialsIndex. Unlike SendGet it does not cycle
            // through credentials; with getBeforePost the preceding GET does, and the index it
            // settles on replaces the one passed in, while a non-OK GET throws HTTPException
            // before any POST. Transport failures come back as a block with a mapped Code and
            // message.
            if (String.IsNullOrEmpty(nl.Host))
            {
                throw new NullReferenceException("IP address is null or empty.");
            }

            if (p == null)
                p = GuiUpdater.DummyPrinter;
            p.Mode = AnimationMode.Spinner;
            p.Text = "Sending Request";

            if (variables == null)
            {
                variables = DummyVariables;
            }

            // The dummy list has one blank entry at index 0, which sends no Authorization header.
            if(credentials == null || credentials.Count == 0)
                credentials = DummyCredentials;

            //Trim form of leading character if it's a forward slash
            if (form.StartsWith("/"))
                form = form.Substring(1, form.Length - 1);

            // Same port fallback as in UploadFile: zero, above 65535 or IgnorePort selects 443 or
            // 80.
            var port = nl.Port64 == 0 || nl.Port64 > 65535 || nl.IgnorePort ? (nl.UseHTTPS ? 443 : 80) : nl.Port;

            Stream requestStream = null;
            var b = new UriBuilder(nl.UseHTTPS ? "https" : "http",nl.Host, port);
            Uri nonFormuri = b.Uri;

            b.Path = form;
            Uri uri = b.Uri;

            // The same GenerateVarsString helper that SendGet uses for its query string here
            // produces the POST body.
            String postString = variables.GenerateVarsString();

            if (getBeforePost)
            {
                // Uses a fixed 10-second timeout, and the out argument replaces credentialsIndex
                // with the credential SendGet succeeded with.
                var resp = SendGet(nl, form, 10, credentials, out credentialsIndex, p);
                if(resp.Code != HttpStatusCode.OK)
                    throw new HTTPException("Unable to login to unit: " + resp.Code,resp.Code);

            }

            HttpWebResponse wr = null;
            HttpResponseBlock rb = null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                req.Timeout = timeout * 1000;
                req.ReadWriteTimeout = timeout * 1000;
                req.KeepAlive = false;
                req.ProtocolVersion = HttpVersion.Version10; //to avoid hanging response
                req.Method = "POST";
                req.Referer = (nl.UseHTTPS ? "https" : "http") + "://" + nl.Host + "/";
                req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.3) Gecko/2008092417 Firefox/3.0.3";
                req.Accept = "text/xml,application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
                req.Headers.Add("Accept-Language", "en-us, en; q=0.5");
                req.Headers.Add("Accept-Encoding", "gzip, deflate");
                // PreAuthenticate lets the framework send cached credentials on later requests to
                // the same URI without waiting for a challenge.
                req.PreAuthenticate = true;
                if (!String.IsNullOrEmpty(credentials[credentialsIndex].UserName))
                {
                    var credBase64String = credentials[credentialsIndex].GenerateCredentialsString();
                    req.Headers.Add("Authorization", "Basic " + credBase64String);
                    var cache = new CredentialCache();
                    cache.Add(nonFormuri, "Basic", credentials[credentialsIndex]);
                    req.Credentials = cache;
                }

                ServicePointManager.Expect100Continue = false;

                // ContentLength is taken from the encoded array, so it matches the bytes written
                // below.
                byte[] bd = System.Text.Encoding.ASCII.GetBytes(postString);

                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = bd.Length;

                requestStream = req.GetRequestStream();
                requestStream.Write(bd, 0, bd.Length);
                // Closing the stream finishes the body before any response is requested.
                requestStream.Close();

                // When waitForResponse is false the response is never fetched, and a synthetic OK
                // block with empty text is returned right after the body is written.
                if (waitForResponse)
                {
                    // Marks reading the response as a critical region to the host, so a failure
                    // there may be treated as affecting the whole application domain rather than
                    // only this thread. The finally block keeps Begin and End paired even when
                    // GetResponse throws.
                    Thread.BeginCriticalRegion();
                    try
                    {
                        wr = (HttpWebResponse)req.GetResponse();

                        rb = new HttpResponseBlock(wr);
                    }
                    finally
                    {
                        Thread.EndCriticalRegion();
                    }
                }
                else
                {
                    rb = new HttpResponseBlock
                             {
                                 Code = HttpStatusCode.OK,
                                 Response = ""
                             };
                }

                p.Text = "OK";
            }
            catch (WebException ex)
            {
                // Same mapping as SendGet, but written into the returned block instead of thrown:
                // the response status if present, otherwise 408 for a timeout, 401 for a protocol
                // error and 400 for anything else. p.Text shows the message.
                HttpStatusCode code = HttpStatusCode.BadRequest;
                rb = new HttpResponseBlock();
                HttpWebResponse currentResp = (HttpWebResponse) ex.Response;
                if(currentResp!=null)
                    code = currentResp.StatusCode;

                if(ex.Status==WebExceptionStatus.Timeout)
                {
                    if (currentResp == null)
                        code = HttpStatusCode.RequestTimeout;
                    rb.Response = "Timed out trying to contact unit.";
                }
                else if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (currentResp == null)
                        code = HttpStatusCode.Unauthorized;
                    rb.Response = "Unable to login to unit: " + code;
                }
                else
                        rb.Response = "Unable to contact unit.";
                rb.Code = code;
                p.Text = rb.Response;
                if (currentResp != null)
                    currentResp.Close();
            }

            finally
            {
                // Runs on every path: stops the animation, closes the stream and the response, and
                // supplies an empty block if none was built. An exception other than WebException
                // still propagates after this.
                p.Mode = AnimationMode.Static;
                if (requestStream != null)
                    requestStream.Close();
                if (wr != null)
                    wr.Close();
                if (rb == null)
                    rb = new HttpResponseBlock();
            }
            return rb;
        }

        #region Response Processors
        /// <summary>
        /// Receives each response line as it is read, together with the progress updater, so a
        /// caller can react to output while an upload's reply streams in.
        /// </summary>
        public delegate void ResponseProcessor(string response, GuiUpdater p);
        #endregion
    }
}
