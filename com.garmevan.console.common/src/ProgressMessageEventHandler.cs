/*
 * Signature for handlers that receive progress updates as ProgressEventArgs.
 */
namespace com.garmevan.console.common
{
    public delegate void ProgressMessageEventHandler(object sender, ProgressEventArgs e);
}
