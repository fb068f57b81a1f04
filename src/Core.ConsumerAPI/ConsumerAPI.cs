/*
 * Sends JSON or multipart POST requests to a stored base address and turns every outcome into an
 * APIResponse instead of throwing. SetApiUri must be called first, because each post builds its
 * target by appending the method name to that base. Each post creates a client from the injected
 * factory, sends the request and reads the body as a string. Only status 200 counts as success.
 * Any other status becomes an error message taken from the body, and exceptions are caught and
 * reported through Success and Message.
 */
using Core.ConsumerAPI.Models;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;

namespace Core.ConsumerAPI
{
    public class ConsumerAPI : IConsumerAPI
    {
        private string _apiUri;
        private IHttpClientFactory _httpClientFactory;

        public ConsumerAPI(IHttpClientFactory httpClientFactory)
        {
            // Assigns the static ServicePointManager setting, which is shared across the process
            // rather than held per instance.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Rejects null or empty input with ArgumentException, so when it returns normally the
        /// result is always true. The value is stored as given and later joined directly to the
        /// method name: base "api/v1/" with method "items" gives "api/v1/items", while base
        /// "api/v1" gives "api/v1items".
        /// </summary>
        public bool SetApiUri(string apiUri)
        {
            if(string.IsNullOrEmpty(apiUri))
            {
                throw new ArgumentException("Invalid argument");
            }
            _apiUri = apiUri;
            return !string.IsNullOrEmpty(apiUri);
        }

        /// <summary>
        /// Serializes data with default settings, so null properties are sent explicitly as JSON
        /// null. Otherwise it behaves like PostAsync.
        /// </summary>
        public async Task<APIResponse> PostDataAsync(string method, object data)
        {
            var res = new APIResponse();
            try
            {
                var httpClient = _httpClientFactory.CreateClient();
                var content = new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // If SetApiUri was never called, _apiUri is null and the string concatenation
                // yields just the method name.
                HttpResponseMessage response = await httpClient.PostAsync(_apiUri + method, content);

                var resContent = await response.Content.ReadAsStringAsync();
                // Only exactly 200 counts as success. Statuses such as 201 or 204 fall into the
                // error branch.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    res.Success = true;
                    // With no target type, the body comes back as a dynamic JSON object. An empty
                    // body gives null Data but still Success.
                    res.Data = !string.IsNullOrEmpty(resContent) ? JsonConvert.DeserializeObject(resContent) : null;
                }
                else
                {
                    res.Success = false;
                    dynamic resError;
                    // A body that is not JSON makes parsing throw. That exception is swallowed
                    // here so that the raw text becomes the message below.
                    try
                    {
                        resError = JsonConvert.DeserializeObject(resContent);
                    }
                    catch (Exception)
                    {
                        resError = null;
                    }

                    if (resError != null && resError.errors != null)
                    {
                        // A body shaped like {"errors":[{"messages":["Name is required"]}]} yields
                        // "Name is required". Only the first message of the first error is kept.
                        res.Message = resError.errors[0].messages[0];
                    }
                    else
                    {
                        res.Message = resContent;
                    }
                }

                return res;
            }
            catch (Exception e)
            {
                res.Success = false;
                res.Message = e.Message;
                return res;
            }
        }

        public async Task<APIResponse> PostAsync(string method, object data)
        {
            var res = new APIResponse();
            try
            {
                var httpClient = _httpClientFactory.CreateClient();
                // Ignore drops null properties: an object with Name "a" and Note null is sent as
                // {"Name":"a"} rather than {"Name":"a","Note":null}.
                var jsonSerializerSetting = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                var content = new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, jsonSerializerSetting)));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await httpClient.PostAsync(_apiUri + method, content);

                var resContent = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    res.Success = true;
                    res.Data = !string.IsNullOrEmpty(resContent) ? JsonConvert.DeserializeObject(resContent) : null;
                }
                else
                {
                    res.Success = false;
                    dynamic resError;
                    try
                    {
                        resError = JsonConvert.DeserializeObject(resContent);
                    }
                    catch (Exception)
                    {
                        resError = null;
                    }

                    if (resError != null && resError.errors != null)
                    {
                        res.Message = resError.errors[0].messages[0];
                    }
                    else
                    {
                        res.Message = resContent;
                    }
                }

                return res;
            }
            catch (Exception e)
            {
                res.Success = false;
                res.Message = e.Message;
                return res;
            }
        }

        public async Task<APIResponse> PostFileAsync(string method, string file, string contentType, object data)
        {
            var res = new APIResponse();
            try
            {
                var httpClient = _httpClientFactory.CreateClient();
                // Reads the whole file into memory before sending. A missing file throws here and
                // is reported through the catch below.
                var fileContent = File.ReadAllBytes(file);
                // The boundary is built from the current clock ticks written in hex, so calls made
                // at different ticks get different separators.
                var boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                var multiForm = new MultipartFormDataContent(boundary);
                var fileBytesContent = new ByteArrayContent(fileContent);
                // Parse throws FormatException on a malformed content type, which also ends in the
                // catch block.
                fileBytesContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                fileBytesContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "file",
                    FileName = Path.GetFileName(file)
                };

                multiForm.Add(fileBytesContent, "file", Path.GetFileName(file));
                // The payload travels as a second form field named "data" that holds the JSON
                // text, using StringContent's default text media type.
                var jsonStringContent = new StringContent(JsonConvert.SerializeObject(data));
                multiForm.Add(jsonStringContent, "data");

                HttpResponseMessage response = await httpClient.PostAsync(_apiUri + method, multiForm);

                var resContent = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    res.Success = true;
                    res.Data = !string.IsNullOrEmpty(resContent) ? JsonConvert.DeserializeObject(resContent) : null;
                }
                else
                {
                    res.Success = false;
                    dynamic resError;
                    try
                    {
                        resError = JsonConvert.DeserializeObject(resContent);
                    }
                    catch (Exception)
                    {
                        resError = null;
                    }

                    if (resError != null && resError.errors != null)
                    {
                        res.Message = resError.errors[0].messages[0];
                    }
                    else
                    {
                        res.Message = resContent;
                    }
                }
            }
            catch (Exception e)
            {
                res.Success = false;
                res.Message = e.Message;
            }
            // Unlike the other two methods, this method has a single return after the try/catch
            // that serves both the normal path and the exception path.
            return res;
        }
    }
}
