/*
 * Callback shapes: one receives a message type with its payload, the other an index.
 */
using ObvaFen.Services.Enums;

namespace ObvaFen.Services
{
    public delegate void CallBack(MessageType type, object message);

    public delegate void ReloadCellSizeIOS(int index);
}
