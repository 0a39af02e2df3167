/*
 * Exception types raised across SQL2DB. Most derive from StatusException and carry a DB_STATUS
 * code alongside the message. ClientException is the base of the API status, type and instruction
 * argument errors. ParserStatusException adds an optional source location taken from the parser
 * context. CodeGenerationException, DatabaseLibraryUnavailableException and ParserException derive
 * directly from Exception and carry no status.
 */
using Common;
using SQL2DB.PhysicalSchema;
using System;

namespace SQL2DB.Exceptions
{
    [Serializable]
    public class APIStatusException : ClientException
    {
        /// <summary>
        /// Holds the low 16 bits of the return code, or the status value itself when built from a
        /// DB_STATUS.
        /// </summary>
        public int Code { get; }

        /// <summary>
        /// Only the low 16 bits of rc become the status, the code and the number in the message;
        /// e.g. rc = 0x00010005 gives status 5 and the text "error 5".
        /// </summary>
        public APIStatusException(int rc, string api)
            : base((DB_STATUS)(rc & 0xffff), $"E2428-01: VDB interface method [{api}] error {rc & 0xffff}.")
        {
            this.Code = (rc & 0xffff);
        }

        public APIStatusException(DB_STATUS s, string message)
            : base(s, message)
        {
            this.Code = (int)s;
        }
    }

    public class BlockDeviceException : StatusException
    {
        public BlockDeviceException(DB_STATUS status, string message, Exception? inner = null)
            : base(status, message, inner)
        {
        }
    }

    [Serializable]
    public class ClientException : StatusException
    {
        public ClientException(DB_STATUS status, string message, Exception? inner = null)
            : base(status, message, inner)
        {
        }
    }

    public class CodeGenerationException : Exception
    {
        public CodeGenerationException(string message)
            : base(message)
        {
        }
    }

    public class DatabaseLibraryUnavailableException : Exception
    {
        public DatabaseLibraryUnavailableException(string message, Exception? inner = null)
            : base(message, inner)
        {
        }
    }

    public class EngineException
        : StatusException
    {
        public EngineException(DB_STATUS status, string message)
            : base(status, message)
        {
        }
    }

    [Serializable]
    public class IncompatibleDataTypeException : ClientException
    {
        public IncompatibleDataTypeException(string message)
            : base(DB_STATUS.E_TYPE_INCOMPATIBLE, message)
        {
        }

        /// <summary>
        /// Both types are reported by Type.Name, so the message carries no namespaces.
        /// </summary>
        public IncompatibleDataTypeException(Type expected, Type found)
            : base(DB_STATUS.E_TYPE_INCOMPATIBLE, $"incompatible data type, expected [{expected.Name}] value is [{found.Name}].")
        {
        }
    }

    [Serializable]
    public class InstructionArgumentException : ClientException
    {
        public InstructionArgumentException(string msg)
            : base(DB_STATUS.E_INSTRUCTION_ARGUMENT, msg)
        {
        }
    }

    internal class ObjectExistsException : ParserStatusException
    {
        public ObjectExistsException(string message)
            : base(DB_STATUS.E_OBJECT_EXISTS, message)
        {
        }
    }

    internal class ObjectNotFoundException : ParserStatusException
    {
        /// <summary>
        /// Location is optional; without it the exception carries no source position.
        /// </summary>
        public ObjectNotFoundException(string message, Parser.SourceLocation? location = null)
            : base(DB_STATUS.E_OBJECT_NOT_FOUND, message)
        {
            this.Location = location;
        }
    }

    public class ParameterRequiredException : StatusException
    {
        public ParameterRequiredException(string message, Exception? inner = null)
            : base(DB_STATUS.E_PARAMETER_MISSING, message, inner)
        {
        }
    }

    public class ParserException : Exception
    {
        public ParserException(string message, Exception? inner = null)
            : base(message, inner)
        {
        }
    }

    public class ParserStatusException : StatusException
    {
        /// <summary>
        /// Stays null unless a constructor that takes the parser context, or a derived class,
        /// assigns it.
        /// </summary>
        public Parser.SourceLocation? Location { get; protected set; }

        public ParserStatusException(DB_STATUS status, string message)
            : base(status, message)
        {
        }

        internal ParserStatusException(Language.ISQLParserContext reader, DB_STATUS status, string message)
            : base(status, message)
        {
            this.Location = reader.Location;
        }

        /// <summary>
        /// Rewraps a status error raised during parsing. Status and message are copied from inner,
        /// which stays reachable as InnerException, and the reader's current location is added.
        /// </summary>
        internal ParserStatusException(Language.ISQLParserContext reader, StatusException inner)
            : base(inner.Status, inner.Message, inner)
        {
            this.Location = reader.Location;
        }
    }

    internal partial class ParserExpectedTokenErrorException : ParserSyntaxErrorException
    {
        /// <summary>
        /// Both constructors take the position and the current token from the reader, so the report
        /// points at the token that failed to match what was expected.
        /// </summary>
        public ParserExpectedTokenErrorException(Language.ISQLParserContext reader, Tokens.Token expected)
            : this(reader.Location, expected, reader.Current)
        {
        }

        public ParserExpectedTokenErrorException(Language.ISQLParserContext reader, Type tokentype)
            : this(reader.Location, tokentype, reader.Current)
        {
        }
    }
}
