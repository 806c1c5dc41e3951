/*
 * Delegate shape for handlers that take a ProgressMessageEventArgs and the sending object.
 */
namespace AldaVio.ODA
{
    public delegate void ProgressEventHandler(object source, ProgressMessageEventArgs args);
}
