/*
 * Models JSON-RPC packets with Newtonsoft JSON types. A packet carries an id, a kind, a method, a
 * payload and an optional error. The factory builds packets and errors, the inspector sees packets
 * received and sent, and the serializers convert between packets and strings. The two derived
 * serializer interfaces add no members, so they only tell serializers apart by type.
 */
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.Rpc
{
    public enum JsonRpcPacketKind
    {
        Request,
        Response,
        Notification,
        Error
    }

    public interface IJsonRpcError
    {
        int Code { get; }
        string Message { get; }
    }

    public interface IJsonRpcPacket
    {
        JValue Id { get; }
        JsonRpcPacketKind Kind { get; }
        string Method { get; }
        JToken Payload { get; }
        IJsonRpcError Error { get; }
    }

    internal interface IJsonRpcPacketFactory
    {
        /// <summary>
        /// The error argument is optional and defaults to null.
        /// </summary>
        IJsonRpcPacket Create(JsonRpcPacketKind kind, JValue id, string method, JToken payload, IJsonRpcError error = null);
        IJsonRpcError CreateError(int code, string message);
    }

    internal interface IJsonRpcPacketInspector
    {
        void InspectRx(IJsonRpcPacket packet);
        void InspectTx(IJsonRpcPacket packet);
    }

    public interface IJsonRpcPacketSerializer
    {
        IJsonRpcPacket Deserialize(string reqJson);
        string Serialize(IJsonRpcPacket pkg);
    }

    public interface IFlipperJsonRpcPacketSerializer : IJsonRpcPacketSerializer
    {
    }

    public interface IJsonRpcMicroPacketSerializer : IJsonRpcPacketSerializer
    {
    }
}
