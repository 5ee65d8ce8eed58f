/*
 * Wraps RestSharp so callers can send JSON requests to a set of known services and get back
 * deserialized results. A constructor resolves the base address, either from an APIs value through
 * GetApiURI or from a given URL. It then builds one RestClient and one RestRequest and attaches
 * the service's headers. Every Get, Post, Put and Delete call rewrites the Resource and Method of
 * that same request, executes it, passes the response through ValidateResponseStatus and
 * deserializes the body into T. Because the request object is reused, headers persist across
 * calls, and body and timeout settings carry over unless a method resets them.
 */
using Infrastructure.Common.Enums;
using Infrastructure.Common.Structs;
using Infrastructure.Common.Utilities;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Wrapper
{
    public class CommunicationWrapper : ICommunicationWrapper
    {
        /// <summary>
        /// One client per instance; its base URL and 20-minute timeout are fixed at construction.
        /// </summary>
        RestClient _client;
        /// <summary>
        /// Shared by every call on this instance: headers added in the constructor stay on it, and
        /// each verb method overwrites Resource and Method before executing.
        /// </summary>
        RestRequest _request;

        /// <summary>
        /// Resolves the address from pApi and adds only the Content-Type and key headers, since the
        /// venue arguments take addHeaders' defaults (venue -1, no token).
        /// </summary>
        public CommunicationWrapper(APIs pApi)
        {
            string _ApiURI = GetApiURI(pApi);

            // GetApiURI throws when no case matches, but it can return null or empty when the JSON
            // file leaves a value out, and that case is rejected here.
            if (string.IsNullOrEmpty(_ApiURI))
            {
                throw new ArgumentException("Connection string not set");
            }

            // ServicePointManager is static, so this changes the settings for every other HTTP
            // connection in the process as well.
            TLSValidator.OverrideValidation();

            _client = new RestClient()
            {
                BaseUrl = new Uri(_ApiURI),
                Timeout = 20 * 60 * 1000 // 20 mins (Old API may take time when querying large amounts of data)
            };

            _request = new RestRequest
            {
                RequestFormat = DataFormat.Json
            };

            addHeaders(pApi);
        }

        /// <summary>
        /// Same as the first constructor but passes the venue details on; only the APIs.LORDALIA
        /// case in addHeaders uses them.
        /// </summary>
        public CommunicationWrapper(APIs pApi, int pVenueID, bool pAddToken, VenueKeySource pKeySource = VenueKeySource.LOGS)
        {
            string _ApiURI = GetApiURI(pApi);

            if (string.IsNullOrEmpty(_ApiURI)) { throw new ArgumentException("Connection string not set"); }

            TLSValidator.OverrideValidation();

            _client = new RestClient()
            {
                BaseUrl = new Uri(_ApiURI),
                Timeout = 20 * 60 * 1000 // 20 mins (Old API may take time when querying large amounts of data)
            };

            _request = new RestRequest
            {
                RequestFormat = DataFormat.Json
            };

            addHeaders(pApi, pVenueID, pAddToken, pKeySource);
        }
        /// <summary>
        /// Takes the base URL directly instead of resolving it through GetApiURI, yet still chooses
        /// headers by pApi.
        /// </summary>
        public CommunicationWrapper(APIs pApi ,string pAPIUrl, int pVenueID, bool pAddToken, VenueKeySource pKeySource = VenueKeySource.LOGS)
        {
            if (string.IsNullOrEmpty(pAPIUrl)) { throw new ArgumentException("Connection string not set"); }

            TLSValidator.OverrideValidation();

            _client = new RestClient()
            {
                BaseUrl = new Uri(pAPIUrl),
                Timeout = 20 * 60 * 1000 // 20 mins (Old API may take time when querying large amounts of data)
            };

            _request = new RestRequest()
            {
                RequestFormat = DataFormat.Json
            };

            addHeaders(pApi, pVenueID, pAddToken, pKeySource);
        }

        /// <summary>
        /// Generic constructor with no TLS override and no service keys: only the caller's headers
        /// plus the JSON Content-Type are added, and a null pCommonHeaders adds nothing.
        /// </summary>
        public CommunicationWrapper(string pURL, IDictionary<string, string> pCommonHeaders = null)
        {
            _client = new RestClient(pURL)
            {
                Timeout = 20 * 60 * 1000 // 20 mins (Old API may take time when querying large amounts of data)
            };

            _request = new RestRequest();

            if (pCommonHeaders != null)
            {
                foreach (string _key in pCommonHeaders.Keys)
                {
                    string _value;
                    if (pCommonHeaders.TryGetValue(_key, out _value))
                    {
                        _request.AddHeader(_key, _value);
                    }
                }
            }

            _request.AddHeader("Content-Type", "application/json; charset=utf-8");
            _request.RequestFormat = DataFormat.Json;
        }

        /// <summary>
        /// Every API gets the JSON Content-Type, and the key header name differs per service
        /// (ApiKey for LOGS, x-api-key for the rest); an APIs value with no case here gets no key
        /// header.
        /// </summary>
        private void addHeaders(APIs pApi, int pVenueID = -1, bool pAddToken = false, VenueKeySource pKeySource = VenueKeySource.LOGS)
        {
            _request.AddHeader("Content-Type", "application/json; charset=utf-8");
            switch (pApi)
            {
                case APIs.SHD:
                    _request.AddHeader("x-api-key", Keys._SHDApiKey);
                    break;
                case APIs.PMS2WEB:
                    _request.AddHeader("x-api-key", Keys._PMS2WEBAPIKey);
                    break;
                case APIs.LOGS:
                    _request.AddHeader("ApiKey", Keys._LOGSAPIKEY);
                    break;
                case APIs.LORDALIA:
                    _request.AddHeader("x-api-key", Keys.LordaliaApiServiceKey);
                    // Sent even without a venue, so with the default venue of -1 the value is
                    // ServerToken-1.
                    _request.AddHeader("x-session-token", "ServerToken" + pVenueID);
                    // Only positive IDs are sent, so the -1 default and 0 leave this header off.
                    if (pVenueID > 0)
                    {
                        _request.AddHeader("x-VenueID", pVenueID.ToString());
                    }

                    if (pAddToken)
                    {
                        string _venueToken = VenueToken.Create(pVenueID, pKeySource);
                        // An empty token from VenueToken.Create is skipped rather than sent as an
                        // empty header.
                        if (!string.IsNullOrEmpty(_venueToken))
                        {
                            _request.AddHeader("x-venue-token", _venueToken);
                        }
                    }
                    break;
                case APIs.ShortUrlApi:
                    _request.AddHeader("x-api-key", Keys._SHORTURLAPIKEY);
                    break;
            }
        }

        /// <summary>
        /// Lookup order: a development machine gets fixed addresses; otherwise a ServicesLinks.json
        /// file beside the application's base directory wins over the AzurePortal configuration.
        /// Any value not covered by a switch falls through to the exception at the end.
        /// </summary>
        private static string GetApiURI(APIs pApi)
        {
            if (Methods.IsLordaliaDevelopmentPC())
            {
                switch (pApi)
                {
                    case APIs.SHD: return "https://debugshdapi.services.example";
                    case APIs.PMS2WEB: return "https://pms2webdebug.services.example";
                    case APIs.LOGS: return "https://localhost:44310";
                    case APIs.ShortUrlApi: return "https://links.pms.example";
                    case APIs.LORDALIA: return "http://localhost:7054";
                }
            }
            else
            {
                string _localJSONFileRoot = AppDomain.CurrentDomain.BaseDirectory + "ServicesLinks.json";
                // When the file exists, its value is returned even if it is null or empty, so the
                // fallback below is not consulted and the constructor rejects it instead.
                if (File.Exists(_localJSONFileRoot))
                {
                    // The file is read and parsed on every construction, so edits to it apply to
                    // the next instance created.
                    var _serviceFromJSON = JsonConvert.DeserializeObject<ServicesConfig>(File.ReadAllText(_localJSONFileRoot));
                    switch (pApi)
                    {
                        case APIs.SHD: return _serviceFromJSON.SHDAPI;
                        case APIs.PMS2WEB: return _serviceFromJSON.PMS2WEBAPI;
                        case APIs.LOGS: return _serviceFromJSON.LOGSAPI;
                        case APIs.ShortUrlApi: return _serviceFromJSON.SHORTURLAPI;
                        case APIs.LORDALIA: return _serviceFromJSON.SEMPERAPI;
                    }
                }

                switch (pApi)
                {
                    case APIs.SHD: return AzurePortal.LordaliaEndpointConfig.SHDAPI;
                    case APIs.PMS2WEB: return AzurePortal.LordaliaEndpointConfig.PMS2WEBAPI;
                    case APIs.LOGS: return AzurePortal.LordaliaEndpointConfig.LogsAPI;
                    case APIs.ShortUrlApi: return AzurePortal.LordaliaEndpointConfig.ShortUrlAPI;
                    case APIs.LORDALIA: return AzurePortal.LordaliaEndpointConfig.LordaliaAPI;
                }
            }

            throw new Exception("Could not produce " + pApi.ToString() + " link.");
        }

        /// <summary>
        /// Clears any body left on the shared request by an earlier Post or Put and restores the
        /// 20-minute timeout that a Post may have changed.
        /// </summary>
        public T Get<T>(string endpoint)
        {
            _request.Resource = endpoint;
            _request.Timeout = 20 * 60 * 1000; // 20 mins (Old API may take time when querying large amounts of data)
            _request.Method = Method.GET;
            _request.Parameters.RemoveAll(pParameter => pParameter.Type == ParameterType.RequestBody);
            // Both the RequestBody parameter and Body are cleared, so neither form of an earlier
            // payload goes out with the GET.
            _request.Body = null;
            var response = _client.Execute(_request);

            // Throws before deserializing, so callers never get a T built from an error response.
            ValidateResponseStatus(response);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// Same steps as Get, but awaits RestSharp's asynchronous GET.
        /// </summary>
        public async Task<T> GetAsync<T>(string endpoint)
        {
            _request.Resource = endpoint;
            _request.Timeout = 20 * 60 * 1000; // 20 mins (Old API may take time when querying large amounts of data)
            _request.Method = Method.GET;
            _request.Parameters.RemoveAll(pParameter => pParameter.Type == ParameterType.RequestBody);
            _request.Body = null;
            var response = await _client.ExecuteGetTaskAsync(_request);

            ValidateResponseStatus(response);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// pTimeoutMs changes the shared request, so the new timeout stays for later Post, Put and
        /// Delete calls until a Get resets it. Example: a Post with 5000 followed by a Delete runs
        /// the Delete with the 5000 ms timeout.
        /// </summary>
        public T Post<T>(string pEndpoint, object pData, int? pTimeoutMs = null)
        {
            _request.Resource = pEndpoint;
            _request.Method = Method.POST;
            if (pTimeoutMs != null)
            {
                _request.Timeout = (int)pTimeoutMs;
            }
            // AddOrUpdateParameter replaces the body parameter of the same name, so repeated posts
            // send one body, not several.
            _request.AddOrUpdateParameter(CreateParameter(pData));
            var response = _client.Execute(_request);

            ValidateResponseStatus(response);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// Unlike Post it takes no timeout and runs with whatever timeout the shared request last
        /// held.
        /// </summary>
        public async Task<T> PostAsync<T>(string pEndpoint, object pData)
        {
            _request.Resource = pEndpoint;
            _request.Method = Method.POST;
            _request.AddOrUpdateParameter(CreateParameter(pData));
            var response = await _client.ExecutePostTaskAsync(_request);

            ValidateResponseStatus(response);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        public T Put<T>(string pEndpoint, object pData)
        {
            _request.Resource = pEndpoint;
            _request.Method = Method.PUT;
            _request.AddOrUpdateParameter(CreateParameter(pData));
            var response = _client.Execute(_request);

            ValidateResponseStatus(response);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        public async Task<T> PutAsync<T>(string pEndpoint, object pData)
        {
            _request.Resource = pEndpoint;
            _request.Method = Method.PUT;
            _request.AddOrUpdateParameter(CreateParameter(pData));
            // Runs the synchronous Execute on a thread-pool thread rather than calling a RestSharp
            // async method.
            var response = await Task.Run(() => _client.Execute(_request));

            ValidateResponseStatus(response);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// Clears the old body as Get does but keeps the current timeout.
        /// </summary>
        public T Delete<T>(string pEndpoint)
        {
            _request.Resource = pEndpoint;
            _request.Method = Method.DELETE;
            _request.Parameters.RemoveAll(pParameter => pParameter.Type == ParameterType.RequestBody);
            _request.Body = null;
            var response = _client.Execute(_request);

            ValidateResponseStatus(response);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        public async Task<T> DeleteAsync<T>(string pEndpoint)
        {
            _request.Resource = pEndpoint;
            _request.Method = Method.DELETE;
            _request.Parameters.RemoveAll(pParameter => pParameter.Type == ParameterType.RequestBody);
            _request.Body = null;
            var response = await Task.Run(() => _client.Execute(_request));

            ValidateResponseStatus(response);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// For a RequestBody parameter RestSharp reads the name as the content type, hence the name
        /// application/json.
        /// </summary>
        private Parameter CreateParameter<T>(T paramObject)
        {
            return new Parameter("application/json", JsonConvert.SerializeObject(paramObject), ParameterType.RequestBody);
        }

        /// <summary>
        /// Shape of the JSON placed in the thrown exception's message: the parsed or built error,
        /// the status name and the numeric status.
        /// </summary>
        class LordaliaExceptionDetails
        {
            public LordaliaException Exception { get; set; }
            public string Type { get; set; }
            public int Code { get; set; }
        }

        /// <summary>
        /// Mirrors the fields of a JSON error body so it can be deserialized directly;
        /// InnerException nests the same shape.
        /// </summary>
        class LordaliaException
        {
            public string Message { get; set; }
            public string ExceptionMessage { get; set; }
            public string ExceptionType { get; set; }
            public string StackTrace { get; set; }
            public LordaliaException InnerException { get; set; }
        }

        /// <summary>
        /// Returns only for a completed transfer with status 200 or 204, and every other response
        /// throws an Exception whose message is the serialized details. Example: 201 Created passes
        /// IsSuccessful but is not OK, so it reaches the second branch and throws with Code 201.
        /// </summary>
        private void ValidateResponseStatus(IRestResponse pResponse)
        {
            if (IsSuccessful(pResponse))
            {
                if (pResponse.StatusCode == HttpStatusCode.OK || pResponse.StatusCode == HttpStatusCode.NoContent)
                {
                    return;
                }
            }

            //Mocking LordaliaException Class
            LordaliaExceptionDetails _details = new LordaliaExceptionDetails();
            // Status 0 means no HTTP status was received, as when the connection fails; it is
            // reported as 400 BadRequest with RestSharp's error message, or a default text if that
            // is empty.
            if ((int)pResponse.StatusCode == 0)
            {
                LordaliaException _lordaliaEx = new LordaliaException
                {
                    Message = string.IsNullOrEmpty(pResponse.ErrorMessage) ? "Could not connect to API" : pResponse.ErrorMessage,
                };

                _details = new LordaliaExceptionDetails
                {
                    Exception = _lordaliaEx,
                    Type = HttpStatusCode.BadRequest.ToString(),
                    Code = (int)HttpStatusCode.BadRequest
                };
            }
            else if (IsSuccessful(pResponse) == false || pResponse.StatusCode != HttpStatusCode.OK)
            {
                LordaliaException _lordaliaEx = new LordaliaException();

                // The body is parsed as an error object only if the text Message appears anywhere
                // in it, otherwise the exception fields stay empty. Example: a 404 with
                // {"Message":"Not found"} yields Type NotFound, Code 404 and that message.
                if (pResponse.Content.Contains("Message"))
                {
                    _lordaliaEx = JsonConvert.DeserializeObject<LordaliaException>(pResponse.Content);
                }

                _details = new LordaliaExceptionDetails
                {
                    Exception = _lordaliaEx,
                    Type = pResponse.StatusCode.ToString(),
                    Code = (int)pResponse.StatusCode
                };
            }

            throw new Exception(JsonConvert.SerializeObject(_details));
        }

        /// <summary>
        /// Requires both a 2xx code and ResponseStatus.Completed; failing either one counts as
        /// unsuccessful.
        /// </summary>
        private bool IsSuccessful(IRestResponse pResponse)
        {
            return (int)pResponse.StatusCode >= 200 && (int)pResponse.StatusCode <= 299 && pResponse.ResponseStatus == ResponseStatus.Completed;
        }
    }
}
