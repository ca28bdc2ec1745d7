/*
 * Receives log events as JSON over HTTP under api/LogEvent, one at a time or as a batch. It either
 * hands them to a LogApiServiceApi for logging or only validates them, and reports the outcome as
 * LogReceipt objects. Every POST action goes through LogEventInternalSingle or
 * LogEventInternalMulti, which call LogEventInternal and turn any escaping exception into a 500
 * response carrying an error receipt. When model binding yields no events, GetWhyFailed rereads
 * the raw request body to explain why and throws. Three GET actions publish the accepted enum
 * values, and two example providers feed the Swagger documentation.
 */
using IBSS.Libraries.Api;
using IBSS.Libraries.Contracts.LogRestApi;
using IBSS.Libraries.Models.Generic.Api.Collection_Json;
using Newtonsoft.Json;
using LazyCache;
using log4net;
using Swagger.Net.Annotations;
using Swagger.Net.Examples;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using IBSS.Libraries.Common.Cache;
using IBSS.Libraries.Common.Generic;
using System.Configuration;
using System.Linq;
using Gallerel.LogApi;
using Gallerel.LogApiHost.Exceptions;
using Gallerel.LogApiHost.Extensions;

namespace Gallerel.LogApiHost.ApiControllers
{
    /// <summary>
    /// Routes below are relative to this prefix, so the single-event POST is api/LogEvent and the
    /// batch POST is api/LogEvent/Batch.
    /// </summary>
    [RoutePrefix("api/LogEvent")]
    public class LogEventController : BaseApiController
    {
        /// <summary>
        /// Cache wrapper over the cache that CacheManager returns for the configuration connection
        /// string; here it only stores the service object.
        /// </summary>
        private readonly IAppCache _cache;
        /// <summary>
        /// Does the actual logging; obtained from the cache in the constructor and used only on the
        /// non-validating path of LogEventInternal.
        /// </summary>
        private readonly LogApiServiceApi _service;
        /// <summary>
        /// Read when the controller is constructed; if the GallerelConfigDatabase entry is absent
        /// from configuration, the indexer returns null and dereferencing it throws, so the
        /// controller cannot be created.
        /// </summary>
        private readonly string _databaseConnectionString = ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;

        /// <summary>
        /// Field initializers run before this body, so the connection string is already set when
        /// the cache is looked up.
        /// </summary>
        public LogEventController() : base()
        {
            _cache = new CachingService(CacheManager.Instance.GetCache(_databaseConnectionString));

            // GetOrAdd runs the factory only when no entry exists under the key LogApiServiceApi;
            // otherwise the stored instance is returned. The entry carries a five-minute expiry,
            // after which a later construction builds a new service.
            _service = _cache.GetOrAdd("LogApiServiceApi", () =>
            {
                return new LogApiServiceApi();
            }, TimeSpan.FromMinutes(5));
        }

        //LogEvent
        #region 

        /// <summary>
        /// Unless there are any problems, such as a validation error, a network failure to connect the database, etc, the method will return Status = OK in the body and HTTP Status Code = 200, OK.
        /// If errors has been determined during validation of data (i.e. the event could not be logged), then Status = ERROR will be returned in the receipt body.
        /// The method will also return Http Status Code = 400 (Bad Request) when required fields are missing or invalid.
        /// </summary>
        /// <param name="logEvent">Gallerel log event as JSON.</param>
        /// <returns></returns>
        [HttpPost, ActionName("LogEvent")]
        [SwaggerRequestExample(typeof(LogEvent), typeof(LogEventExample))]
        [SwaggerResponse(HttpStatusCode.OK, Description = "Status = OK", Type = typeof(LogReceipt))]
        [SwaggerResponseExample(HttpStatusCode.OK, typeof(LogReceiptExampleOK))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Status = Error, bad formated JSON or any other problem, i.e. a problem to reach the database.", Type = typeof(LogReceipt))]
        [SwaggerResponseExample(HttpStatusCode.InternalServerError, typeof(LogReceiptExampleError500))]
        [SwaggerResponse(HttpStatusCode.BadRequest, Description = "Status = Error, if any of the required fields in the Log Event are missing or invalid", Type = typeof(LogReceipt))]
        [SwaggerResponseExample(HttpStatusCode.BadRequest, typeof(LogReceiptExampleError400))]
        [Route("")]
        public async Task<HttpResponseMessage> LogEvent([FromBody]LogEvent logEvent)
        {
            // Passing false makes LogEventInternal forward the event to the service instead of
            // only checking it.
            return await LogEventInternalSingle(logEvent, false);
        }

        /// <summary>
        /// Unless there are any problems, such as a validation error, a network failure to connect the database, etc, the method will return Status = OK in the body and HTTP Status Code = 200, OK.
        /// If errors has been determined during validation of data (i.e. the event could not be logged), then Status = ERROR will be returned in the receipt body.
        /// The method will also return Http Status Code = 400 (Bad Request) when required fields are missing or invalid.
        /// </summary>
        /// <param name="logEvents">Gallerel log event as JSON.</param>
        /// <returns></returns>
        [HttpPost, ActionName("Batch")]
        [SwaggerRequestExample(typeof(LogEvent), typeof(LogEventExample))]
        [SwaggerResponse(HttpStatusCode.OK, Description = "Status = OK", Type = typeof(List<LogReceipt>))]
        [SwaggerResponseExample(HttpStatusCode.OK, typeof(LogReceiptsExampleOK))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Status = Error, bad formated JSON or any other problem, i.e. a problem to reach the database.", Type = typeof(List<LogReceipt>))]
        [SwaggerResponseExample(HttpStatusCode.InternalServerError, typeof(LogReceiptsExampleError500))]
        [SwaggerResponse(HttpStatusCode.BadRequest, Description = "Status = Error, if any of the required fields in the Log Event are missing or invalid", Type = typeof(List<LogReceipt>))]
        [SwaggerResponseExample(HttpStatusCode.BadRequest, typeof(LogReceiptsExampleError400))]
        [Route("Batch")]
        public async Task<HttpResponseMessage> LogEvents([FromBody]List<LogEvent> logEvents)
        {
            // Batch counterpart: the response body is the whole list of receipts rather than a
            // single receipt.
            return await LogEventInternalMulti(logEvents, false);
        }


        /// <summary>
        /// Logs a single event. Kept for older clients; use the LogEvent method instead.
        /// </summary>
        /// <param name="data">Gallerel log event as JSON.</param>
        /// <returns></returns>
        [Obsolete]
        [HttpPost, ActionName("LogEventOld")]
        [Route("LogEvent")]
        [SwaggerResponse(HttpStatusCode.OK, Description = @"Status = OK<br/><strong>LocalInterchangeId</strong> must be of type GUID or null<br/><strong>ServiceInstanceActivityId</strong> must be of type GUID or null<br/><strong>Body</strong> must be null or a base64 encoded string", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Status = Error", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.BadRequest, Description = "If required data is missing", Type = typeof(LogReceipt))]
        public async Task<HttpResponseMessage> LogEventOld([FromBody]LogEvent data)
        {
            // Behaves exactly like LogEvent; only the route, api/LogEvent/LogEvent, differs.
            return await LogEventInternalSingle(data, false);
        }

        /// <summary>
        /// Use this to validate your incoming JSON before logging your event. These calls will be rejected and the reason will be returned with the Receipt.
        /// This method will make the corresponding checks as the LogEvent method does.
        /// </summary>
        /// <param name="data">Gallerel log event as JSON.</param>
        /// <returns></returns>
        [HttpPost, ActionName("Validate")]
        [Route("Validate")]
        [SwaggerResponse(HttpStatusCode.OK, Description = @"Status = OK<br/><strong>LocalInterchangeId</strong> must be of type GUID or null<br/><strong>ServiceInstanceActivityId</strong> must be of type GUID or null<br/><strong>Body</strong> must be null or a base64 encoded string", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Status = Error", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.BadRequest, Description = "If the required data is missing or invalid", Type = typeof(LogReceipt))]
        public async Task<HttpResponseMessage> Validate([FromBody]LogEvent data)
        {
            // Passing true runs ValidateItem on the event and never calls the service, so nothing
            // is logged.
            return await LogEventInternalSingle(data, true);
        }

        /// <summary>
        /// Shares its action name with the single Validate overload; the two are told apart by
        /// their attribute routes, Validate and Batch/Validate.
        /// </summary>
        [HttpPost, ActionName("Validate")]
        [Route("Batch/Validate")]
        [SwaggerResponse(HttpStatusCode.OK, Description = @"Status = OK<br/><strong>LocalInterchangeId</strong> must be of type GUID or null<br/><strong>ServiceInstanceActivityId</strong> must be of type GUID or null<br/><strong>Body</strong> must be null or a base64 encoded string", Type = typeof(List<LogReceipt>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Status = Error", Type = typeof(List<LogReceipt>))]
        [SwaggerResponse(HttpStatusCode.BadRequest, Description = "If the required data is missing or invalid", Type = typeof(List<LogReceipt>))]
        public async Task<HttpResponseMessage> Validate([FromBody]List<LogEvent> data)
        {
            // Each event in the list gets its own receipt, in the same order as the request.
            return await LogEventInternalMulti(data, true);
        }

        /// <summary>
        /// Called only when binding produced a null or empty list, and meant to end by throwing an
        /// exception that explains the failure. An empty list gets a plain Exception, which the
        /// callers log as an error; other cases reread the raw body and throw
        /// LogEventJsonException. If the raw body does deserialize as a list, nothing is thrown and
        /// control returns to LogEventInternal.
        /// </summary>
        private async Task GetWhyFailed(List<LogEvent> logEvents)
        {
            // A non-null empty list means the JSON parsed but held no events, so the body is not
            // inspected further; a null list falls through to the raw-body checks.
            if (logEvents != null && logEvents.Count == 0)
            {
                log.Warn("Log of Event failed, list of log events is empty. Please attach a populated list of Gallerel Log Events.");
                throw new Exception("Log of Event failed, list of log events is empty. Please attach a populated list of Gallerel Log Events.");
            }


            // Model binding has already consumed the request stream, so its position is reset to
            // zero before the body is read again as UTF-8 text.
            var req = new StreamReader(await Request.Content.ReadAsStreamAsync(), Encoding.UTF8) { BaseStream = { Position = 0 } }.ReadToEnd();

            // An empty or whitespace-only body takes the else branch and is reported as having
            // nothing to do.
            if (!string.IsNullOrWhiteSpace(req))
            {
                try
                {
                    // Tries the batch shape first; a failure leaves le1 null and supplies the
                    // parser messages in error1 for the exception text.
                    Jsons.TryDeserializeObject<List<LogEvent>>(req, "body", out var le1, out var error1);

                    if (le1 == null)
                    {
                        // Tries the single-event shape only to decide whether to write the extra
                        // warning below; the exception is thrown either way.
                        Jsons.TryDeserializeObject<LogEvent>(req, "body", out var le2, out var error2);

                        // Reached when the body parses as one event but not as a list; the body is
                        // logged Base64-encoded, so its content appears as one unbroken token in
                        // the log line.
                        if (le2 != null)
                        {
                            log.Warn("Log of Event failed, parameter body is not a valid JSON: " + error1.Select(e => e.Message).Aggregate((c, n) => c + "\r\n" + n) +
                                     " \r\nIncoming body:" +
                                     Convert.ToBase64String(Encoding.UTF8.GetBytes(req)));
                        }

                        // Any body that does not deserialize as a list ends here, whether or not
                        // it parsed as a single event; the thrown message carries the parser
                        // messages, joined by line breaks, and the Base64 body back to the client.
                        log.Warn("Log of Event failed, Log Event was not formated as a valid JSON, " + le1);
                        throw new LogEventJsonException("Log Event was not formated as a valid JSON, " + le1 + ", " + "Log of Event failed, parameter body is not a valid JSON: " + error1.Select(e => e.Message).Aggregate((c, n) => c + "\r\n" + n) +
                            " \r\nIncoming body:" +
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(req)));
                    }
                }
                catch (LogEventJsonException)
                {
                    // Rethrown as is, so the general catch below does not wrap it a second time.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure while parsing or composing the message is logged with the
                    // Base64 body and converted to LogEventJsonException, so the caller sends its
                    // message to the client as an error receipt.
                    log.Warn("Log of Event failed, not a valid JSON, incoming event:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(req)), ex);
                    throw new LogEventJsonException("Log Event was not formated as a valid JSON: " + ex.Message);
                }
            }
            else
            {
                // Thrown for an empty or whitespace-only body; it sits outside the try, so the
                // catch blocks above do not see it.
                throw new LogEventJsonException("Nothing to do, please attach a populated Gallerel JSON Log Event");
            }
        }

        /// <summary>
        /// Entry point for the three single-event actions; answers with one LogReceipt, using the
        /// status code LogEventInternal chose, or 500 when an exception escapes.
        /// </summary>
        internal async Task<HttpResponseMessage> LogEventInternalSingle(LogEvent logEvent, bool isValidate)
        {
            try
            {
                var data = await LogEventInternal(logEvent == null ? null : new List<LogEvent> { logEvent }, isValidate);

                // A single call is wrapped in a one-item list so both routes share
                // LogEventInternal, and only the first receipt is returned; an event that did not
                // bind is passed on as null, so that the reason is found.
                return Response_Json_FromObject(data.Item1, Request, data.Item2.FirstOrDefault());
            }
            catch (LogEventJsonException e)
            {
                // The JSON exception message is written for clients; other exceptions below return
                // their message only, the full exception going to the log.
                var errorReceipt = new LogReceipt
                {
                    Status = LogReceiptStatus.Error,
                    ErrorMessage = e.Message
                };

                // Not logged at error level here; GetWhyFailed writes its own warning before most
                // of its throws.
                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, errorReceipt);
            }
            catch (Exception e)
            {
                // Everything else, including the plain Exception for an empty list and failures
                // inside the service, is logged together with the exception before its message is
                // returned.
                log.Error("Log of Event failed", e);
                var errorReceipt = new LogReceipt
                {
                    Status = LogReceiptStatus.Error,
                    ErrorMessage = e.Message
                };

                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, errorReceipt);
            }
        }

        /// <summary>
        /// Batch counterpart of LogEventInternalSingle; error responses wrap their single receipt
        /// in a one-item list, so the JSON has the same list shape as a success response.
        /// </summary>
        internal async Task<HttpResponseMessage> LogEventInternalMulti(List<LogEvent> logEvents, bool isValidate)
        {
            try
            {
                var data = await LogEventInternal(logEvents, isValidate);

                // The receipt list is returned as produced; the validate path gives one receipt
                // per incoming event, in order.
                return Response_Json_FromObject(data.Item1, Request, data.Item2);
            }
            catch (LogEventJsonException e)
            {
                var errorReceipt = new LogReceipt
                {
                    Status = LogReceiptStatus.Error,
                    ErrorMessage = e.Message
                };

                // Same 500 status as the general catch below, but without an error-level log
                // entry.
                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, new List<LogReceipt> { errorReceipt });
            }
            catch (Exception e)
            {
                log.Error("Log of Event failed", e);
                var errorReceipt = new LogReceipt
                {
                    Status = LogReceiptStatus.Error,
                    ErrorMessage = e.Message
                };

                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, new List<LogReceipt> { errorReceipt });
            }
        }

        /// <summary>
        /// Shared core for both entry points; returns the status code to send together with the
        /// receipts. It catches nothing, leaving every exception to LogEventInternalSingle or
        /// LogEventInternalMulti.
        /// </summary>
        private async Task<(HttpStatusCode, List<LogReceipt>)> LogEventInternal(List<LogEvent> logEvents, bool isValidate)
        {
            // With no usable events, GetWhyFailed is expected to throw with an explanation; the
            // fallback tuple below is returned only when it does not.
            if (logEvents == null || logEvents.Count == 0)
            {
                await GetWhyFailed(logEvents);
                return (HttpStatusCode.InternalServerError, null);
            }

            if (isValidate)
            {
                // Validation never touches the service; each event maps to one receipt through
                // ValidateItem and ToLogReceipt. A batch with one bad event therefore still
                // returns 200, with Status Error only on that event's receipt.
                return (HttpStatusCode.OK, logEvents.Select(le => ValidateItem(le).ToLogReceipt()).ToList());
            }

            // The logging path passes the events to the service without running ValidateItem, and
            // whatever receipts the service returns are sent with 200.
            var data = _service.LogEvents(logEvents);

            return (HttpStatusCode.OK, data);
        }

        /// <summary>
        /// Checks one event and collects problems: errors make the receipt fail, while warnings
        /// keep it Ok. It also modifies the event itself, replacing an empty Body with null.
        /// </summary>
        private ErrorsAndWarnings ValidateItem(LogEvent data)
        {
            var returnObj = new ErrorsAndWarnings();

            // Starts from the errors returned by the generic ValidateItem overload; the checks
            // below append to that list.
            returnObj.Errors = ValidateItem<LogEvent>(data);

            // LogDateTime is Required.
            if ((data.LogDateTime < new DateTimeOffset(1990, 1, 1, 0, 0, 0, TimeSpan.Zero)) ||
                (data.LogDateTime > new DateTimeOffset(9999, 12, 12, 23, 59, 59, TimeSpan.Zero)))
            {
                // Both bounds are inclusive because the checks use strict comparisons; a value one
                // second before the lower bound, or one second after the upper bound, is rejected.
                returnObj.Errors.Add(new Error
                {
                    Title = "LogDateTime",
                    Message = "The LogDateTime field is required and the value provided must be between 1990-01-01 00:00:00Z and 9999-12-12 23:59:59Z"
                });
            }

            // EndPointDirection is required and must be valid
            if (!IsValidEnumInput(out var errorMsg, data.EndPointDirection))
            {
                // The message from IsValidEnumInput lists the accepted values, so the client sees
                // what it may send instead.
                returnObj.Errors.Add(new Error
                {
                    Title = nameof(data.EndPointDirection),
                    Message = errorMsg
                });
            }


            //EventDirection must be null or valid.
            if (data.EventDirection != null)
            {
                // Null is accepted and is published by the EventDirection action as the Default
                // entry; only a present value is checked, passed through Value so IsValidEnumInput
                // receives the enum type itself.
                if (!IsValidEnumInput(out var errorMsg2, data.EventDirection.Value))
                {
                    returnObj.Errors.Add(new Error
                    {
                        Title = nameof(data.EventDirection),
                        Message = errorMsg2
                    });
                }
            }

            // EndPointTypeId.
            if (!IsValidEnumInput(out var errorMsg3, data.EndPointTypeId))
            {
                // Checked the same way as EndPointDirection, with no allowance for a missing
                // value.
                returnObj.Errors.Add(new Error
                {
                    Title = nameof(data.EndPointTypeId),
                    Message = errorMsg3
                });
            }

            // A Body that exists but has length zero is not an error: it is dropped and reported
            // as a warning, while a null Body passes untouched.
            if (data.Body != null && data.Body.Length == 0)
            {
                // Read synchronously because ValidateItem is not async; the request stream is
                // rewound to position zero and read again so that the whole incoming body can be
                // logged.
                var req = new StreamReader(Request.Content.ReadAsStreamAsync().GetAwaiter().GetResult(), Encoding.UTF8) { BaseStream = { Position = 0 } }.ReadToEnd();
                log.Warn("Body was removed, not a valid JSON / Base64 encoded body or the Body was empty when it should have been null. This is just a warning; the event was successfully logged in Gallerel. Incoming event: " + Convert.ToBase64String(Encoding.UTF8.GetBytes(req)) + " ");

                // Setting Body to null changes the event object that the caller holds.
                data.Body = null;
                // As a warning, this keeps the receipt at Status Ok; ToLogReceipt serializes the
                // warning list into ErrorMessage unless an error was also found.
                returnObj.Warnings.Add(new Error
                {
                    Title = "Body",
                    Message = "Warning! The Body object was removed since it is not a valid JSON / Base64 encoded body or the Body was empty when it should have been null. This is just a warning; the event was successfully logged in Gallerel"
                });
            }

            return returnObj;
        }


        /// <summary>
        /// Checks that a value is a named member of enum type T and, when it is not, builds a
        /// message listing every member as value and name pairs. T must be an enum whose values
        /// unbox to int, or building the list throws.
        /// </summary>
        private bool IsValidEnumInput<T>(out string errorMsg, T enumItem)
        {
            List<KeyValuePair<int, string>> enumInput = Enum.GetValues(typeof(T)).Cast<int>().Select(x => new
            KeyValuePair<int, string>(x, Enum.GetName(typeof
            (T), x))).ToList();
            // Drops the first eight characters of the type name for the message; for example,
            // LogEventEndPointDirection becomes EndPointDirection. A type name shorter than eight
            // characters would make Substring throw.
            var enumName = typeof(T).Name.Substring(8);

            errorMsg = "";

            // IsDefined accepts only values that have a name, so a number such as 99 cast to the
            // enum fails unless some member equals 99.
            if (!Enum.IsDefined(typeof(T), enumItem))
            {
                errorMsg = $"Invalid Input: {enumName}. The following values are valid: " + enumInput.KeyValuePairToString();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns a list of valid Endpoint types to use in the calls.
        /// </summary>
        /// <returns></returns>
        [HttpGet, ActionName("EndPointTypes")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "List of Endpoint Types to use on a log event", Type = typeof(IEnumerable<LogEventEndPointTypeEnumName>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Unknown error")]
        [Route("EndPointTypes")]
        public HttpResponseMessage EndPointTypes()
        {
            // Lists every name of LogEventEndPointType with its integer value; any failure yields
            // 500 with an empty string as the body.
            try
            {
                var enums = new List<object>();
                string[] myEnums = Enum.GetNames(typeof(LogEventEndPointType));
                foreach (var e in myEnums)
                {
                    // Each name is parsed back to its value and cast to int, pairing the id that
                    // clients send as EndPointTypeId with its name.
                    enums.Add(new LogEventEndPointTypeEnumName { EndPointTypeId = (int)Enum.Parse(typeof(LogEventEndPointType), e), EnumName = e });
                }

                return Response_Json_FromObject(HttpStatusCode.OK, Request, enums);
            }
            catch
            {
                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, "");
            }
        }

        /// <summary>
        /// Returns a list of valid Endpoint directions to use in the calls.
        /// </summary>
        /// <returns></returns>
        [HttpGet, ActionName("EndPointDirection")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "List of Endpoint directions to use on a log event", Type = typeof(IEnumerable<LogEventEndPointDirectionEnumName>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Unknown error")]
        [Route("EndPointDirection")]
        public HttpResponseMessage EndPointDirection()
        {
            try
            {
                var enums = new List<object>();
                // Built from the enum's values rather than its names; each value is then turned
                // back into a name with Enum.GetName.
                foreach (LogEventEndPointDirection e in Enum.GetValues(typeof(LogEventEndPointDirection)))
                {
                    enums.Add(new LogEventEndPointDirectionEnumName { EndPointDirection = (int)e, EnumName = Enum.GetName(typeof(LogEventEndPointDirection), e) });
                }

                return Response_Json_FromObject(HttpStatusCode.OK, Request, enums);
            }
            catch
            {
                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, "");
            }
        }

        /// <summary>
        /// Returns a list of valid event directions to use in the calls.
        /// </summary>
        /// <returns></returns>
        [HttpGet, ActionName("EventDirection")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "List of valid event directions to use on a log event", Type = typeof(IEnumerable<LogEventEventDirectionEnumName>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Unknown error")]
        [Route("EventDirection")]
        public HttpResponseMessage EventDirection()
        {
            try
            {
                var enums = new List<object>();
                // Fixed list of ten directions, written out here rather than read from the enum,
                // so only these are advertised; validation itself accepts any defined member.
                var validEnumList = new List<LogEventEventDirection>
                {
                    LogEventEventDirection.In_Ok,
                    LogEventEventDirection.Out_Ok,
                    LogEventEventDirection.Unknown_Ok,

                    LogEventEventDirection.In_Error,
                    LogEventEventDirection.Out_Error,
                    LogEventEventDirection.Unknown_Error,

                    LogEventEventDirection.In_Fault,
                    LogEventEventDirection.Out_Fault,

                    LogEventEventDirection.In_Warning,
                    LogEventEventDirection.Out_Warning
                };

                // The first entry stands for leaving EventDirection null, which ValidateItem
                // accepts, so the response has eleven entries.
                enums.Add(new LogEventEventDirectionEnumName
                {
                    EventDirection = null,
                    EnumName = "Default"
                });

                foreach (var e in validEnumList)
                {
                    enums.Add(new LogEventEventDirectionEnumName
                    {
                        EventDirection = (int?)e,
                        EnumName = Enum.GetName(typeof(LogEventEventDirection), e)
                    });
                }

                return Response_Json_FromObject(HttpStatusCode.OK, Request, enums);
            }
            catch
            {
                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, "");
            }
        }
        #endregion

        #region "Help Classes"
        /// <summary>
        /// Accumulates the validation problems for one event; both lists start empty, and
        /// ToLogReceipt turns them into the receipt that is sent back.
        /// </summary>
        private class ErrorsAndWarnings
        {
            public List<Error> Errors;
            public List<Error> Warnings;

            public ErrorsAndWarnings()
            {
                Errors = new List<Error>();
                Warnings = new List<Error>();
            }

            /// <summary>
            /// Appends another instance's errors and warnings, skipping null or empty lists, and
            /// returns this so calls can be chained.
            /// </summary>
            public ErrorsAndWarnings Add(ErrorsAndWarnings x)
            {
                if (x.Errors != null && x.Errors.Count > 0)
                {
                    Errors.AddRange(x.Errors);
                }

                if (x.Warnings != null && x.Warnings.Count > 0)
                {
                    Warnings.AddRange(x.Warnings);
                }

                return this;
            }

            /// <summary>
            /// Errors take precedence: with one error and one warning, the receipt is Error and
            /// only the error list is serialized into ErrorMessage.
            /// </summary>
            public LogReceipt ToLogReceipt()
            {
                if (Errors.Count > 0)
                {
                    return new LogReceipt
                    {
                        Status = LogReceiptStatus.Error,
                        ErrorMessage = JsonConvert.SerializeObject(Errors)
                    };
                }

                // Warnings alone still give Status Ok, but ErrorMessage then carries the
                // serialized warning list, so a non-null ErrorMessage does not by itself mean
                // failure.
                if (Warnings.Count > 0)
                {
                    return new LogReceipt
                    {
                        Status = LogReceiptStatus.Ok,
                        ErrorMessage = JsonConvert.SerializeObject(Warnings)
                    };
                }

                return new LogReceipt
                {
                    Status = LogReceiptStatus.Ok
                };
            }
        }

        #endregion

    }

    /// <summary>
    /// Swagger sample for a 200 response; a fresh EventId is generated each time the sample is
    /// requested.
    /// </summary>
    internal class LogReceiptExampleOK : IExamplesProvider
    {
        public object GetExamples()
        {
            return new LogReceipt
            {
                EventId = Guid.NewGuid(),
                Status = LogReceiptStatus.Ok,
                ErrorMessage = null
            };
        }
    }

    /// <summary>
    /// Swagger sample for a 400 response, shaped like a receipt from ToLogReceipt: Status Error
    /// with a JSON array of Error objects in ErrorMessage.
    /// </summary>
    internal class LogReceiptExampleError400 : IExamplesProvider
    {
        public object GetExamples()
        {
            var errors = new List<Error>
            {
                new Error()
                {
                    Title = "LogDateTime",
                    Message = "The LogDateTime field is required, and the value provided must be between 1990-01-01 00:00:00Z and 9999-12-12 23:59:59Z"
                }
            };
            return new LogReceipt
            {
                Status = LogReceiptStatus.Error,
                ErrorMessage = JsonConvert.SerializeObject(errors)
            };
        }
    }

}
