/*
 * Immutable-by-construction pair of message kind and text that a logical connection collects while
 * it executes.
 */
using SQL2DB.Interfaces;

namespace SQL2DB.Engine
{
    internal class EngineMessage : IDataEngineMessage
    {
        public EngineMessageKind Kind { get; set; }
        public string Text { get; set; }

        public EngineMessage(EngineMessageKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }
    }
}
