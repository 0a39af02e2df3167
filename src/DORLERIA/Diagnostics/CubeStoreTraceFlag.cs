/*
 * Declares two families of empty marker classes whose only content is their type and inheritance.
 * CubeStoreTraceFlag roots eight subclasses, with CubeStorePersistTraceFlag sitting below
 * CubeStoreVerboseTraceFlag, and FileStoreTraceFlag roots six, so a type test against a base class
 * also matches everything derived from it.
 */
namespace DORLERIA.Diagnostics
{
	public class CubeStoreTraceFlag
	{

	}

	public class CubeStoreSummaryTraceFlag : CubeStoreTraceFlag
	{

	}

	public class CubeStoreVerboseTraceFlag : CubeStoreTraceFlag
	{

	}

	public class CubeStorePersistTraceFlag : CubeStoreVerboseTraceFlag
	{

	}

	public class CubeStoreStateTraceFlag : CubeStoreTraceFlag
	{
	}

	public class CubeStoreEventsTraceFlag : CubeStoreTraceFlag
	{
	}

	public class CubeStoreChangeSetTraceFlag : CubeStoreTraceFlag
	{
	}

	public class CubeStoreAttachmentTraceFlag : CubeStoreTraceFlag
	{
	}

	public class CubeStoreWarningTraceFlag : CubeStoreTraceFlag
	{
	}

	public class FileStoreTraceFlag
	{
	}

	public class FileStoreVerboseTraceFlag : FileStoreTraceFlag
	{
	}

	public class FileStoreStateTraceFlag : FileStoreTraceFlag
	{
	}

	public class FileStoreEventsTraceFlag : FileStoreTraceFlag
	{
	}

	public class FileStoreWriteTraceFlag : FileStoreTraceFlag
	{
	}

	public class FileStoreReadTraceFlag : FileStoreTraceFlag
	{
	}

	public class FileStoreIOTraceFlag : FileStoreTraceFlag
	{
	}
}
