/*
 * Checks three kinds of RPC answer over the socket. /ping gives a JSON-RPC 2.0 reply with an empty
 * result, and an unknown method gets Not implemented. A handler exception, caused by bad base64 in
 * /hub/send, comes back as an error carrying its message.
 */
using System.Threading.Tasks;
using Xunit;

namespace Com.Lego.Flipper.Windows.Tests
{
    public class RpcTests
    {
        [Fact]
        public async Task RpcSessionAnswersPingUnknownMethodsAndHandlerErrors()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();

            var ping = await rpc.CallAsync("/ping");
            Assert.Equal("2.0", (string)ping["jsonrpc"]);
            Assert.Empty(ping["result"]);

            var unknown = await rpc.CallAsync("/no/such/method");
            Assert.Equal("Not implemented", (string)unknown["error"]["message"]);

            var failing = await rpc.CallAsync("/hub/send", new { hubId = "x", message = "not base64!", encoding = "base64" });
            Assert.Contains("Base-64", (string)failing["error"]["message"]);
        }
    }
}
