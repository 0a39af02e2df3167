/*
 * Declares a hierarchy of empty classes with no members, so they carry meaning only through their
 * types and inheritance. Every class derives, directly or indirectly, from
 * InternetStreamTraceFlag.
 */
namespace Serialization.MIME
    {
    //========================================================================================================================

    public class InternetStreamTraceFlag
        {
        }

    public class InternetStreamStateTraceFlag : InternetStreamTraceFlag
        {
        }

    public class InternetStreamEventsTraceFlag : InternetStreamTraceFlag
        {
        }

    public class InternetStreamIOTraceFlag : InternetStreamTraceFlag
        {
        }

    public class InternetStreamStackTraceFlag : InternetStreamTraceFlag
        {
        }

    public class InternetStreamVerboseTraceFlag : InternetStreamTraceFlag
        {
        }

    public class InternetStreamWarningsTraceFlag : InternetStreamTraceFlag
        {
        }

    /// <summary>
    /// The read IO class derives from this class, so a type test against this class also matches
    /// that class.
    /// </summary>
    public class InternetReadStreamTraceFlag : InternetStreamTraceFlag
        {
        }

    public class InternetReadStreamIOTraceFlag : InternetReadStreamTraceFlag
        {
        }

    /// <summary>
    /// The write IO, events and stack classes derive from this class, so a type test against it
    /// matches all three.
    /// </summary>
    public class InternetWriteStreamTraceFlag : InternetStreamTraceFlag
        {
        }

    public class InternetWriteStreamIOTraceFlag : InternetWriteStreamTraceFlag
        {
        }

    public class InternetWriteStreamEventsTraceFlag : InternetWriteStreamTraceFlag
        {
        }

    public class InternetWriteStreamStackTraceFlag : InternetWriteStreamTraceFlag
        {
        }
    }
