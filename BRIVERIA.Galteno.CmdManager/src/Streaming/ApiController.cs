using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Web.Http.Filters;
using System.Web.Http.ModelBinding;
using System.Web.Http.SelfHost;
using Newtonsoft.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web.Http.SelfHost.Channels;

namespace BRIVERIA.Galteno.Streaming
{
    /// <summary>
    /// Self-host configuration that streams response bodies instead of buffering them, and requires
    /// HTTPS with a client certificate.
    /// </summary>
    class ExtendedHttpSelfHostConfiguration : HttpSelfHostConfiguration
    {
        public ExtendedHttpSelfHostConfiguration(String baseAddress) : base(baseAddress)
        {
            // Streamed responses let large media files go out without being held in memory first.
            this.TransferMode = TransferMode.StreamedResponse;
        }
        protected override BindingParameterCollection OnConfigureBinding(HttpBinding httpBinding)
        {
            // Security is set before the base binding is built, so every request needs transport
            // security and a client certificate.
            httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
            return base.OnConfigureBinding(httpBinding);
        }

    }
    /// <summary>
    /// Serves only files registered in Core.Instance.StreamingList by id, so clients never name a
    /// file path directly.
    /// </summary>
    public class StreamingController : ApiController
    {

        ///<summary>
        /// Called when a HTTP Request is sent to StreamingController
        ///</summary>
        [System.Web.Http.HttpGet]
        public HttpResponseMessage Play(string fileNameId)
        {
            GaltenoLog.LogDebugStatic(null, "StreamingController", $"[Play] fileNameId: {fileNameId}");

            string filenameString = string.Empty;

            // Unknown ids get 404 before any file system access.
            if (!Core.Instance.StreamingList.TryGetValue(fileNameId, out filenameString))
            {
                GaltenoLog.LogCriticalStatic(null, "StreamingController", $"[Play] fileNameId does not exist");
                //The video does not exit, return a 404 response
                throw new HttpResponseException(HttpStatusCode.NotFound);
            };

            FileInfo fileInfo = new FileInfo(filenameString);

            GaltenoLog.LogCriticalStatic(null, "StreamingController", $"[Play] FileName: {filenameString}");

            //This if a bit redundant with the one above
            if (!fileInfo.Exists)
            {
                GaltenoLog.LogCriticalStatic(null, "StreamingController", $"[Play] {filenameString} does not exist");
                //The video does not exit, return a 404 response
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            long totalLength = fileInfo.Length;
            RangeHeaderValue rangeHeader = this.Request.Headers.Range;

            // 80 KB copy buffer, shared by full and ranged responses.
            int readStreamBufferSize = 1024 * 80;

            HttpResponseMessage response = new HttpResponseMessage();
            // Advertised even on full responses so players know they can seek with Range requests
            // later.
            response.Headers.AcceptRanges.Add("bytes");

            try
            {
                if (rangeHeader == null || !rangeHeader.Ranges.Any())
                {
                    //Return the whole file
                    response.StatusCode = HttpStatusCode.OK;
                    // The file is opened only when the body is written, and both streams are
                    // disposed when copying ends; copy errors are logged only because headers have
                    // already gone out.
                    response.Content = new PushStreamContent((outputStream, httpContent, transpContext) =>
                    {

                        using (outputStream) //copy the file to the output stream and close stream when finished
                        using (Stream inputStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            try
                            {
                                inputStream.CopyTo(outputStream, readStreamBufferSize);
                            }
                            catch (Exception ex)
                            {
                                GaltenoLog.LogCriticalStatic(ex, "StreamingController", $"[Play] 200 Exception: {ex.ToString()}");
                            }
                        }
                    },
                    GetMimeNameFromExt(fileInfo.Extension));

                    // Set explicitly because pushed content has no length of its own; without it
                    // the response would be sent chunked.
                    response.Content.Headers.ContentLength = totalLength;
                    return response;
                }


                // Any unit other than bytes gets 416 with a Content-Range giving the total length,
                // so the client can retry with byte ranges.
                if (!rangeHeader.Unit.ToLower().Equals("bytes"))
                {
                    //We only support byte as the unit.
                    response.StatusCode = HttpStatusCode.RequestedRangeNotSatisfiable;
                    response.Content = new StreamContent(Stream.Null);  //No content for this response, because we don't accept any other Unit than "bytes".
                    response.Content.Headers.ContentRange = new ContentRangeHeaderValue(totalLength);
                    response.Content.Headers.ContentType = GetMimeNameFromExt(fileInfo.Extension);

                    return response;
                }

                //We are now going to create custom Content with the requested ranges. The scenario is to allow a user to skip to almost end of the media file with ease,
                //or skip to the middle. Seeking in a stream is also implemented as range request (I.E: when doing a head request).

                response.StatusCode = HttpStatusCode.PartialContent;

                // ByteRangeStreamContent takes the stream and disposes it with the response content;
                // when it refuses the range, the stream is disposed here.
                var fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);

                // ByteRangeStreamContent throws for ranges that lie outside the file; that
                // exception is caught below and turned into a 500.
                try
                {
                    response.Content = new ByteRangeStreamContent(fileStream, rangeHeader, GetMimeNameFromExt(fileInfo.Extension), readStreamBufferSize);
                }
                catch
                {
                    fileStream.Dispose();
                    throw;
                }

                return response;

            }
            catch (Exception ex)
            {
                GaltenoLog.LogCriticalStatic(ex, "StreamingController", $"[Play] Exception: {ex.ToString()}");
                //Capturing the exception and logging it is recommended if you have any global exception handling in your system. This will make sure that
                //the exceptions thrown when streaming media are logged. Otherwise Web API will just ignore them.
                throw new HttpResponseException(HttpStatusCode.InternalServerError);
            }
        }



        /// <summary>
        /// We cannot assume that every operating system and browser have the correct mime for the media types you have. This method just
        /// makes sure we stream with the correct mimetypes.
        /// </summary>
        /// <param name="ext">File extension with a leading dot. Example: ".mp3"</param>
        /// <returns></returns>
        private MediaTypeHeaderValue GetMimeNameFromExt(string ext)
        {
            string mimeString = string.Empty;

            // Lookup uses the lower-cased extension, so ".MP4" matches; unknown or missing
            // extensions fall back to application/octet-stream.
            if (MimeNames.TryGetValue(ext.ToLowerInvariant(), out mimeString))
                return new MediaTypeHeaderValue(mimeString);
            else
                return new MediaTypeHeaderValue("application/octet-stream");
        }

        /// <summary>
        /// Maps file extension to mimetypes. This is here to make sure we get the right MIME-type on our response to the client.
        /// You can add more mappings in this hash table if you have other file types to stream.
        /// </summary>
        private Dictionary<string, string> MimeNames = new Dictionary<string, string>()
        {
        {".mp3", "audio/mpeg"},
        {".mp4", "video/mp4"},
        {".flv", "video/x-flv"},
        {".m3u8","application/x-mpegURL"},
        {".ts","video/mp2t"},
        {".avi","video/x-msvideo"},
        {".wmv","video/x-ms-wmv"},
        {".mkv","video/webm"},
        {".3gp","video/3gpp"},
        {".webm","video/webm"}
        };
    }
}
