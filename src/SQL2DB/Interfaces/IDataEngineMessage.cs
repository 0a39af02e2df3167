/*
 * Engine message with a kind and its text.
 */
using System;

namespace SQL2DB.Interfaces
{
    public interface IDataEngineMessage
    {
        EngineMessageKind Kind { get; }
        String Text { get; }
    }
}
