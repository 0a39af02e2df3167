/*
 * Event handler signature for parser variable events, using the usual sender and event-args pair.
 */
namespace SQL2DB.Language
{
    public delegate void SQLParserVariableEventHandler(object sender, SQLParserVariableEventArgs e);
}
