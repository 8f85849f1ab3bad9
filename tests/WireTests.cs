/*
 * Checks the two packet serializers directly, without a server. The JSON-RPC 2.0 serializer reads
 * the client's params of values and version into a payload array, wrapping a single object value.
 * It writes responses, notifications and errors in plain JSON-RPC 2.0. The micro serializer reads
 * and writes the same packet kinds with one-letter keys.
 */
using Com.Lego.Flipper.Windows.Rpc;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Com.Lego.Flipper.Windows.Tests
{
    public class WireTests
    {
        private readonly SimpleJsonRpcPacketFactory _factory = new SimpleJsonRpcPacketFactory();

        /// <summary>
        /// Each test gets a fresh serializer that shares _factory, so packets made by the factory
        /// can be serialized by it.
        /// </summary>
        private FlipperJsonRpcPacketSerializer Flipper() =>
            new FlipperJsonRpcPacketSerializer(NullLogger<FlipperJsonRpcPacketSerializer>.Instance, _factory, new JsonRpc20PacketSerializer());

        [Fact]
        public void FlipperSerializerUnwrapsValuesAndWritesJsonRpc20()
        {
            var serializer = Flipper();

            var many = serializer.Deserialize("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"/m\",\"params\":{\"values\":[1,\"a\"],\"version\":\"10.0\"}}");
            Assert.Equal(JsonRpcPacketKind.Request, many.Kind);
            Assert.Equal("[1,\"a\"]", many.Payload.ToString(Newtonsoft.Json.Formatting.None));
            // A values object that is not an array becomes a one-element payload; the different
            // version does not change the result.
            var single = serializer.Deserialize("{\"jsonrpc\":\"2.0\",\"id\":8,\"method\":\"/m\",\"params\":{\"values\":{\"x\":1},\"version\":\"9.0\"}}");
            Assert.Equal("[{\"x\":1}]", single.Payload.ToString(Newtonsoft.Json.Formatting.None));

            Assert.Equal("{\"id\":7,\"result\":[true],\"jsonrpc\":\"2.0\"}",
                serializer.Serialize(_factory.CreateResponse(many, new JArray(true))));
            Assert.Equal("{\"method\":\"/n\",\"params\":[1],\"jsonrpc\":\"2.0\"}",
                serializer.Serialize(_factory.CreateNotification("/n", new JArray(1))));
            // The error's data array is not written, so only code and message appear.
            Assert.Equal("{\"id\":7,\"error\":{\"code\":0,\"message\":\"bad\"},\"jsonrpc\":\"2.0\"}",
                serializer.Serialize(_factory.CreateError(many, 0, "bad", new JArray("dropped"))));
            // A notification whose params is an object instead of an array is refused with
            // ArgumentException.
            Assert.Throws<System.ArgumentException>(() => serializer.Serialize(_factory.CreateNotification("/n", new JObject())));
        }

        [Fact]
        public void MicroSerializerReadsAndWritesOneLetterKeys()
        {
            var serializer = new JsonRpcMicroPacketSerializer();

            var req = serializer.Deserialize("{\"i\":3,\"m\":\"/m\",\"p\":[1]}");
            Assert.Equal(JsonRpcPacketKind.Request, req.Kind);
            // A packet with m but no i reads as a notification, and one with i and e reads as an
            // error.
            Assert.Equal(JsonRpcPacketKind.Notification, serializer.Deserialize("{\"m\":\"/m\",\"p\":[]}").Kind);
            var error = serializer.Deserialize("{\"i\":3,\"e\":{\"c\":5,\"m\":\"no\"}}");
            Assert.Equal(JsonRpcPacketKind.Error, error.Kind);
            Assert.Equal(5, error.Error.Code);

            Assert.Equal("{\"i\":3,\"r\":[2]}", serializer.Serialize(_factory.CreateResponse(req, new JArray(2))));
            Assert.Equal("{\"m\":\"/n\",\"p\":[]}", serializer.Serialize(_factory.CreateNotification("/n", new JArray())));
            // Null error data gives the same code-and-message shape.
            Assert.Equal("{\"i\":3,\"e\":{\"c\":1,\"m\":\"x\"}}", serializer.Serialize(_factory.CreateError(req, 1, "x", null)));
        }
    }
}
