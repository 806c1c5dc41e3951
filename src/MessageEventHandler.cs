/*
 * Delegate shape for handlers that take a MessageEventArgs and the sending object.
 */
namespace AldaVio.ODA
{
    public delegate void MessageEventHandler(object source, MessageEventArgs args);
}
