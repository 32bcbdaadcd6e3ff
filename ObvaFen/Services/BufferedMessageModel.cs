/*
 * Holds one buffered request as an immutable value: request type, path, message type, content type
 * and an untyped payload. Every field is readonly and set only by the constructor, so a value
 * cannot change after it is built.
 */
using ObvaFen.Services.Enums;

namespace ObvaFen.Services
{
    internal struct BufferedMessageModel
    {
        readonly RequestType _requestType;
        readonly string _path;
        readonly MessageType _messageType;
        readonly ContentType _contentType;
        readonly object _message;

        public BufferedMessageModel(RequestType requestType,
            string path,
            MessageType messageType,
            ContentType contentType,
            object message)
        {
            _requestType = requestType;
            _path = path;
            _messageType = messageType;
            _contentType = contentType;
            _message = message;
        }

        public RequestType RequestType => _requestType;

        public string Path => _path;

        public MessageType MessageType => _messageType;

        public ContentType ContentType => _contentType;

        public object Message => _message;
    }
}
