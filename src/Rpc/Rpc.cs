/*
 * Converts JSON-RPC packets between text and IJsonRpcPacket objects, and logs them.
 * FlipperJsonRpcPacketSerializer sits in front of another serializer. On the way in it wraps each
 * packet in Deflipperifyer, which lifts the array of values out of request params shaped as
 * {values, version}. On the way out it demands an array payload and rebuilds the packet through
 * the factory before the wrapped serializer writes it. The two plain serializers read and write
 * standard and single-letter field names, inferring the packet kind from which fields are present.
 * The inspectors log received and sent packets at debug level, decoding base64 message payloads
 * for display.
 */
using System;
using System.Linq;
using System.Text;
using Com.Lego.Flipper.Windows.ClientRpc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.Rpc
{
    /// Wraps another serializer and unwraps request params into an array payload
    class FlipperJsonRpcPacketSerializer : IFlipperJsonRpcPacketSerializer
    {
        /// <summary>
        /// Only the part of the incoming version before the first dot is compared: "10.2" gives 10
        /// and no warning, while "9.1" gives 9 and a warning.
        /// </summary>
        private const int SupportedRpcVersion = 10;

        // Only used to warn once if the version looks unexpected
        private bool _didCheckRpcVersion = false;

        // A Web-ism
        class FlipperRequestParams
        {
            // All values specified by the request
            public JToken values { get; set; }

            // RPC version 
            public string version { get; set; }
        }

        /// <summary>
        /// Read-only view over a received packet: Kind, Id, Error and Method come straight from the
        /// wrapped packet, while Payload and Version are fixed once in the constructor.
        /// </summary>
        class Deflipperifyer : IJsonRpcPacket
        {
            // Either the actual JSON object, or null if not available
            private readonly FlipperRequestParams _flipperRequestParams;

            /// <summary>
            /// Example: request params {"values":[1,2],"version":"10.0"} give Payload [1,2] and
            /// Version "10.0"; {"values":5} gives [5]; params with no "values" key fall back to the
            /// whole params wrapped in an array; a response with result "ok" gives ["ok"] and a
            /// null Version.
            /// </summary>
            public Deflipperifyer(IJsonRpcPacket wrappedPacket)
            {
                WrappedPacket = wrappedPacket;
                // Only requests carry the wrapped params
                _flipperRequestParams = wrappedPacket.Kind == JsonRpcPacketKind.Request
                    ? wrappedPacket.Payload.ToObject<FlipperRequestParams>()
                    : null;
                // Version pass-through
                Version = _flipperRequestParams?.version;

                // Produce UJSON payload
                JToken valuesToken = _flipperRequestParams?.values ?? wrappedPacket.Payload;
                // Wrapping a non-array here means every payload leaving this view is a JArray,
                // which is the shape Serialize insists on.
                Payload = valuesToken is JArray
                    ? valuesToken
                    : new JArray(valuesToken);
            }

            /// <summary>
            /// Kept so that ToString shows the packet as it was received, not the unwrapped
            /// payload.
            /// </summary>
            public IJsonRpcPacket WrappedPacket { get; }

            public string Version { get; }

            public JsonRpcPacketKind Kind => WrappedPacket.Kind;
            public JValue Id => WrappedPacket.Id;
            public IJsonRpcError Error => WrappedPacket.Error;
            public string Method => WrappedPacket.Method;
            public JToken Payload { get; }

            public override string ToString()
            {
                return WrappedPacket.ToString();
            }
        }

        private readonly ILogger<FlipperJsonRpcPacketSerializer> _logger;
        private readonly IJsonRpcPacketSerializer _wrappedSerializer;

        private readonly IJsonRpcPacketFactory _packetFactory;

        public FlipperJsonRpcPacketSerializer(ILogger<FlipperJsonRpcPacketSerializer> logger,
            IJsonRpcPacketFactory packetFactory,
            IJsonRpcPacketSerializer wrappedSerializer)
        {
            _logger = logger;
            _packetFactory = packetFactory;
            _wrappedSerializer = wrappedSerializer;
        }


        /// <summary>
        /// The version check runs once per serializer instance, on the first packet that carries a
        /// version, and later packets are not checked; a leading part that is not an integer makes
        /// int.Parse throw FormatException.
        /// </summary>
        public IJsonRpcPacket Deserialize(string reqJson)
        {
            var req = new Deflipperifyer(_wrappedSerializer.Deserialize(reqJson));
            if (req.Version != null && !_didCheckRpcVersion)
            {
                // True for any leading number other than SupportedRpcVersion, whether lower or
                // higher.
                bool isOlderVersion = int.Parse(req.Version.Split(".").First()) != SupportedRpcVersion;
                if (isOlderVersion)
                    _logger.LogWarning($"Web is using RPC v{req.Version} - I support {SupportedRpcVersion}");
                _didCheckRpcVersion = true;
            }

            return req;
        }

        /// <summary>
        /// Rebuilds the packet through the factory with the same kind, id, method and array
        /// payload, so the wrapped serializer gets a plain packet rather than a Deflipperifyer
        /// view; error packets are passed on unchanged.
        /// </summary>
        private IJsonRpcPacket FlipperifyPacket(IJsonRpcPacket req)
        {
            var payload = req.Payload;
            switch (req.Kind)
            {
                case JsonRpcPacketKind.Request:
                    return _packetFactory.CreateRequest(req.Id, req.Method, payload);
                
                case JsonRpcPacketKind.Notification:
                    return _packetFactory.CreateNotification(req.Method, payload);
                
                case JsonRpcPacketKind.Response:
                    return _packetFactory.CreateResponse(req, payload);

                case JsonRpcPacketKind.Error:
                    return req;
                
                default:
                    throw new ApplicationException("Never here");
            }
        }

        /// <summary>
        /// Any payload that is not a JArray, null included, throws ArgumentException before
        /// anything is serialized.
        /// </summary>
        public string Serialize(IJsonRpcPacket req)
        {
            if (!(req.Payload is JArray))
                throw new ArgumentException("Request payload must be array");

            return _wrappedSerializer.Serialize(FlipperifyPacket(req));
        }
    }


    /// Implements the JSON-RPC 2.0 packet structures
    class JsonRpc20PacketSerializer : IJsonRpcPacketSerializer
    {
        class Request : IJsonRpcPacket
        {
            /// <summary>
            /// A method marks a request when an id is present, or a notification when it is not;
            /// without a method, an error object makes it an error, and anything else, even an
            /// empty object, counts as a response.
            /// </summary>
            public JsonRpcPacketKind Kind
            {
                get
                {
                    // Request or notification
                    if (method != null)
                        return id != null
                            ? JsonRpcPacketKind.Request
                            : JsonRpcPacketKind.Notification;
                    // Error could be with or without request, but should report method name
                    if (error != null)
                        return JsonRpcPacketKind.Error;
                    // Response to request
                    return JsonRpcPacketKind.Response;
                }
            }

            /// <summary>
            /// Newtonsoft fills these lower-case properties from the JSON keys of the same names,
            /// so they are the wire format and must not be renamed.
            /// </summary>
            public JValue id { get; set; }
            public string method { get; set; }
            // Can be JObject, JArray or JValue, 
            // if not specified, use `result`
            public JToken @params { get; set; }
            // Returned result or `null` if notification 
            public JToken result { get; set; }
            public Error error { get; set; }

            public string jsonrpc { get; set; }

            public JValue Id => id;

            public string Method => method;

            /// Same as `params`, allows `result` to be null
            public JToken Payload => @params ?? result;

            public IJsonRpcError Error => error;


            /// <summary>
            /// Example: method "move", params [1,2] and id 7 print as "move: [1,2] (7)".
            /// </summary>
            public override string ToString()
            {
                return $"{Method}: {Payload.ToString(Formatting.None)} ({Id})";
            }
        }

        class Error : IJsonRpcError
        {
            public int code { get; set; }
            public string message { get; set; }

            public int Code => code;
            public string Message => message;
        }

        public IJsonRpcPacket Deserialize(string reqJson)
        {
            return JsonConvert.DeserializeObject<Request>(reqJson);
        }


        /// <summary>
        /// The anonymous objects' property names become the JSON keys, and each kind adds
        /// "jsonrpc":"2.0"; responses and errors write the id but drop the method, and
        /// notifications write no id.
        /// </summary>
        private object BuildRpcObject(IJsonRpcPacket pkg)
        {
            switch (pkg.Kind)
            {
                case JsonRpcPacketKind.Request:
                    return new { id = pkg.Id, method = pkg.Method, @params = pkg.Payload, jsonrpc = "2.0" };
                case JsonRpcPacketKind.Notification:
                    return new { method = pkg.Method, @params = pkg.Payload, jsonrpc = "2.0" };
                case JsonRpcPacketKind.Response:
                    return new { id = pkg.Id, result = pkg.Payload, jsonrpc = "2.0" };
                case JsonRpcPacketKind.Error:
                    return new { id = pkg.Id, error = new { code = pkg.Error.Code, message = pkg.Error.Message }, jsonrpc = "2.0" };
                default:
                    throw new ApplicationException("Invalid kind");
            }
        }


        public string Serialize(IJsonRpcPacket resp)
        {
            // JObject.FromObject keeps null properties by default, so a response with a null
            // payload is written with "result":null.
            return JObject.FromObject(BuildRpcObject(resp)).ToString(Formatting.None);
        }
    }


    /// Implements the JSON-RPC micro-protocol with single-letter keys
    class JsonRpcMicroPacketSerializer : IJsonRpcMicroPacketSerializer
    {
        /// <summary>
        /// Same kind rules as the 2.0 request: m decides request or notification by i, then e marks
        /// an error, and anything else is a response.
        /// </summary>
        class Request : IJsonRpcPacket
        {
            public JsonRpcPacketKind Kind
            {
                get
                {
                    // Request or notification
                    if (m != null)
                        return i != null 
                            ? JsonRpcPacketKind.Request 
                            : JsonRpcPacketKind.Notification;
                    // Error could be with or without request, but should report method name
                    if (e != null)
                        return JsonRpcPacketKind.Error;
                    // Response to request
                    return JsonRpcPacketKind.Response;
                }
            }
            
            // JSON-RPC
            public JValue i { get; set; }
            public string m { get; set; }
            // Can be JObject, JArray or JValue
            public JToken p { get; set; }

            // Can be null in notification messages
            public JToken r { get; set; }

            public Error e { get; set; }

            public JValue Id => i;

            public string Method => m;

            /// <summary>
            /// Params take priority; r is used only when p is absent.
            /// </summary>
            public JToken Payload => p ?? r;

            public IJsonRpcError Error => e;

            public override string ToString()
            {
                return $"{Method}: {Payload.ToString(Formatting.None)} ({Id})";
            }
        }

        class Error : IJsonRpcError
        {
            public int c { get; set; }
            public string m { get; set; }

            public int Code => c;
            public string Message => m;
        }

        public IJsonRpcPacket Deserialize(string reqJson)
        {
            return JsonConvert.DeserializeObject<Request>(reqJson);
        }


        /// <summary>
        /// Same layout as the 2.0 writer but with single-letter keys and no version field: a
        /// response with id 3 and result [true] becomes {"i":3,"r":[true]}.
        /// </summary>
        private object BuildRpcObject(IJsonRpcPacket pkg)
        {
            //`i` - request ID, `m` - method name, `p` - params, `r` - result, `e` - error, `c` - error code
            switch (pkg.Kind)
            {
                case JsonRpcPacketKind.Request:
                    return new { i = pkg.Id, m = pkg.Method, p = pkg.Payload };
                case JsonRpcPacketKind.Notification:
                    return new { m = pkg.Method, p = pkg.Payload };
                case JsonRpcPacketKind.Response:
                    return new { i = pkg.Id, r = pkg.Payload };
                case JsonRpcPacketKind.Error:
                    return new { i = pkg.Id, e = new { c = pkg.Error.Code, m = pkg.Error.Message }};
                default:
                    throw new ApplicationException("Invalid kind");
            }
        }

        public string Serialize(IJsonRpcPacket resp)
        {
            return JObject.FromObject(BuildRpcObject(resp)).ToString(Formatting.None);
        }
    }


    class SimpleJsonRpcPacketFactory : IJsonRpcPacketFactory
    {
        /// <summary>
        /// Stores exactly what the caller gives; unlike the deserialized requests, its Kind is set
        /// explicitly instead of being inferred from which fields are present.
        /// </summary>
        class SimpleJsonRpcPacket : IJsonRpcPacket
        {
            public SimpleJsonRpcPacket(JsonRpcPacketKind kind, JValue id, string method, JToken payload,
                IJsonRpcError error)
            {
                Kind = kind;
                Id = id;
                Method = method;
                Payload = payload;
                Error = error;
            }

            public JsonRpcPacketKind Kind { get; }
            public JValue Id { get; }
            public string Method { get; }
            public JToken Payload { get; }
            public IJsonRpcError Error { get; }

            public override string ToString()
            {
                // The error text is added only when an error object is present.
                return $"{Method}: {Payload.ToString(Formatting.None)} {Error?.ToString() ?? ""} ({Id})";
            }
        }

        class SimpleJsonRpcError : IJsonRpcError
        {
            public SimpleJsonRpcError(int code, string message)
            {
                Code = code;
                Message = message;
            }

            public int Code { get; }
            public string Message { get; }

            public override string ToString()
            {
                return $"Error: code={Code}, msg={Message}";
            }
        }

        public IJsonRpcPacket Create(JsonRpcPacketKind kind, JValue id, string method, JToken payload,
            IJsonRpcError error = null)
        {
            return new SimpleJsonRpcPacket(kind, id, method, payload, error);
        }

        public IJsonRpcError CreateError(int code, string message)
        {
            return new SimpleJsonRpcError(code, message);
        }
    }

    static class IJsonRpcPacketFactoryExtensions
    {
        public static IJsonRpcPacket CreateRequest(this IJsonRpcPacketFactory self, string id, string method,
            JToken payload)
        {
            // A string id is wrapped in a JValue so it is written as a JSON string.
            return self.Create(JsonRpcPacketKind.Request, new JValue(id), method, payload);
        }

        public static IJsonRpcPacket CreateRequest(this IJsonRpcPacketFactory self, JValue id, string method,
            JToken payload)
        {
            return self.Create(JsonRpcPacketKind.Request, id, method, payload);
        }

        public static IJsonRpcPacket CreateNotification(this IJsonRpcPacketFactory self, string method,
            JToken payload)
        {
            return self.Create(JsonRpcPacketKind.Notification, null, method, payload);
        }

        public static IJsonRpcPacket CreateResponse(this IJsonRpcPacketFactory self, IJsonRpcPacket request,
            JToken result)
        {
            // Copies the request's id and method, so the response carries the id of the request it
            // answers.
            return self.Create(JsonRpcPacketKind.Response, request.Id, request.Method, result);
        }

        /// <summary>
        /// Produces an error packet that carries both a code/message error object and a payload,
        /// with the request's id and method.
        /// </summary>
        public static IJsonRpcPacket CreateError(this IJsonRpcPacketFactory self, IJsonRpcPacket request, int code,
            string message, JToken result)
        {
            return self.Create(JsonRpcPacketKind.Error, request.Id, request.Method, result,
                self.CreateError(code, message));
        }
    }

    /// Inspector that does nothing
    class NoJsonRpcPacketInspector : IJsonRpcPacketInspector
    {
        public void InspectRx(IJsonRpcPacket packet)
        {
        }

        public void InspectTx(IJsonRpcPacket packet)
        {
        }
    }

    /// Higher-level RPC inspection
    class MicroJsonRpcPacketInspector : IJsonRpcPacketInspector
    {
        private readonly ILogger _logger;

        public MicroJsonRpcPacketInspector(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<MicroJsonRpcPacketInspector>();
        }

        /// Tries to decode request data packed as {"encoding":"base64","message":"FwC...=="}
        private string TryDecodeUJson(IJsonRpcPacket packet)
        {
            // Payload has to be array
            if (packet.Payload is JArray arr && arr.Count > 0)
            {
                // Expect Base64-encoded data
                if ((arr[0] as JObject)?.SelectToken("$.encoding")?.Value<string>() == "base64")
                {
                    // Extract sub-message and decode
                    var messageArray = (arr[0] as JObject)?.SelectToken("$.message")?.Value<string>();
                    // The decoded bytes are read as UTF-8 text; a missing message or invalid
                    // base64 makes the decode throw instead of returning null.
                    byte[] rawData = Convert.FromBase64String(messageArray);
                    return Encoding.UTF8.GetString(rawData);
                }
            }

            return null;
        }

        private string FormatPacket(IJsonRpcPacket packet)
        {
            // Returns null to suppress logging of decoded messages that contain the literal text
            // {"m":0 or {"m":2 anywhere. Otherwise the decoded text is put ahead of the packet's
            // own text, for example "ujson {...} move: [...] (7)".
            var ujson = TryDecodeUJson(packet);
            if (ujson != null)
            {
                // Swallow noisy messages
                if (ujson.Contains("{\"m\":0") 
                    || ujson.Contains("{\"m\":2"))
                    return null;
            }
                
            // Append unwrapped RPC after the actual packet
            return (ujson != null 
                       ? $"ujson {ujson} "
                       : "")
                   + packet;
        }

        public void InspectRx(IJsonRpcPacket packet)
        {
            // A filtered message gives null here and is not logged.
            var info = FormatPacket(packet);
            if (info != null)
                _logger.LogDebug("Rx RPC: " + info);
        }

        public void InspectTx(IJsonRpcPacket packet)
        {
            var info = FormatPacket(packet);
            // Sent packets are also skipped when they are HubAvailableDevices notifications.
            if (info != null && packet.Method != ClientRpcApiNotification.HubAvailableDevices)
                _logger.LogDebug("Tx RPC: " + info);
        }
    }

    class NopJsonRpcPacketInspector : IJsonRpcPacketInspector
    {
        public void InspectRx(IJsonRpcPacket packet)
        {
        }

        public void InspectTx(IJsonRpcPacket packet)
        {
        }
    }

/// Higher-level protocol inspection
    class Ev3RpcPacketInspector : IJsonRpcPacketInspector
    {
        private readonly ILogger _logger;

        public Ev3RpcPacketInspector(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<Ev3RpcPacketInspector>();
        }

        /// <summary>
        /// Reads the message field without checking any encoding field, decodes it as base64 and
        /// shows each byte as two lower-case hex digits after the byte count, so bytes 0x01 and
        /// 0xAB give "[2] 01-ab".
        /// </summary>
        private string DecodeBinaryPayload(IJsonRpcPacket packet)
        {
            // Payload has to be array
            if (packet.Payload is JArray arr && arr.Count > 0)
            {
                var dataBase64 = (arr[0] as JObject)?.SelectToken("$.message")?.Value<string>();
                if (dataBase64 != null)
                {
                    byte[] rawData = Convert.FromBase64String(dataBase64);
                    string hexString = String.Join("-", rawData.Select(b => b.ToString("x02")));

                    return $"[{rawData.Length}] {hexString}";
                }
            }

            return null;
        }

        private string FormatPacket(IJsonRpcPacket packet)
        {
            var binary = DecodeBinaryPayload(packet);
            return (binary != null 
                       ? $"EV3 {binary} "
                       : "")
                   + packet;
        }

        /// <summary>
        /// FormatPacket here never returns null, so received packets are filtered only by skipping
        /// HubSend.
        /// </summary>
        public void InspectRx(IJsonRpcPacket packet)
        {
            if (packet.Method != ClientRpcApiAction.HubSend)
                _logger.LogDebug("Rx RPC: " + FormatPacket(packet));
        }

        /// <summary>
        /// Sent packets are skipped for HubAvailableDevices, HubSend and HubDidReceiveMessage.
        /// </summary>
        public void InspectTx(IJsonRpcPacket packet)
        {
            var info = FormatPacket(packet);
            if (info != null
                && packet.Method != ClientRpcApiNotification.HubAvailableDevices
                && packet.Method != ClientRpcApiAction.HubSend
                && packet.Method != ClientRpcApiNotification.HubDidReceiveMessage)
                _logger.LogDebug("Tx RPC: " + info);
        }
    }

    class JsonRpcRequestHandler
    {
    }
}
