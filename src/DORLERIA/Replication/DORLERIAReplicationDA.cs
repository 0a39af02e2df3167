/*
 * Wraps the replication stored procedures in static methods. Each takes a DbCommandContext,
 * prepares one procedure, binds its parameters and either executes it or reads its result sets
 * into status objects. Every method except ReportResult rethrows an exception with its stack trace
 * preserved, after recording it for a finally block. That block traces the command as a debug
 * message when SQL tracing is on, or as a warning when an error occurred. ReportResult reuses one
 * prepared command for many rows and only logs a failure. Timestamps for setup, reporting and
 * stream binding come from UniqueTimeSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Common;
using Common.Data;

using DORLERIA.Extensions;
using DORLERIA.Changes;
using DORLERIA.Publications;
using DORLERIA.Repositories.Data;
using DORLERIA.Replication.Data;
using DORLERIA.Security.Data;
using DORLERIA.Serialization;
using DORLERIA.Streams.Data;

namespace DORLERIA.Replication
{
	public class DORLERIAReplicationDA
	{
		// =========================================================================
		// DIAGNOSTICS
		//
		protected static bool ShowSQL
		{
			// True when tracing is enabled either for this class or for the AONDBSQLTraceFlag
			// type, so SQL text can be turned on broadly or just for replication.
			get { return ClassTrace.IsTraceEnabled( typeof( DORLERIAReplicationDA ) ) || ClassTrace.IsTraceEnabled( typeof( Diagnostics.AONDBSQLTraceFlag ) ); }
		}

		protected static void Trace( bool condition , string message , params object[] data )
		{
			// Returns before any log entry is created, so a disabled trace costs only the
			// condition check.
			if( false == condition ) return;
			Log.CreateDebug().WithHeader( "[{0,-30}] {1}" , "DORLERIAReplicationDA" , message ).WithData( data ).Submit();
		}

		protected static void TraceSQL( DbCommandContext db , string message , Exception error = null , params object[] data )
		{
			// The logged data is always the command's debug string, then the error (null when
			// there is none), then the caller's extra data, so the error keeps a fixed position.
			var args = new object[] { db.ToDebugString() }.Append( error ).Concat( data ).ToArray();
			// A successful call is logged only when ShowSQL is true; a failure is always logged as
			// a warning, with the exception message appended to the text.
			if( null == error )
				Trace( ShowSQL , message , args );
			else
				Warning( true , message + " " + error.Message , args );
		}

		protected static void Warning( bool condition , string message , params object[] data )
		{
			if( false == condition ) return;
			Log.CreateWarning().WithHeader( "[{0,-30}] {1}" , "DORLERIAReplicationDA" , message ).WithData( data ).Submit();
		}

		// hard-coded in the procedures and inserted for further extensibility
		private enum ReplicationRecordIdentifier
		{
			// all hard-coded
			SetupResult = 1,
		}

		// =========================================================================
		// SQL
		//
		public static IEnumerable<CollectionReplicationStatus> QueryReplicationStatus( DbCommandContext db , string collectionuri = null , string repositoryuri = null )
		{
			var result = new List<CollectionReplicationStatus>();

			Exception error = null;
			try
			{
				db.PrepareProcedure( "DORLERIA_P_ReplicationQuery" );
				db.AddParameter( "CollectionURI" , collectionuri );
				db.AddParameter( "RepositoryURI" , repositoryuri );

				using( var reader = db.Command.ExecuteReader() )
				{
					// Walks every result set the procedure returns, not just the first.
					do
					{
						while( reader.Read() )
						{
							// Column 0 holds a record type; only type 1 rows are mapped, and any
							// other type is logged as a warning and skipped rather than failing
							// the query.
							var rtype = reader.GetInt32( 0 );
							if( 1 == rtype )
							{
								var collectionuri_ = reader.GetString( 1 );

								// Grouping compares each row only with the last collection added,
								// so it relies on rows of one collection arriving together: rows
								// A, A, B give two entries with two and one publications, while A,
								// B, A give three entries. On the first row the list is empty, so
								// the comparison against null starts the first entry.
								var collection = result.LastOrDefault();
								if( collectionuri_ != collection?.CollectionURI )
								{
									collection = new CollectionReplicationStatus();
									collection.Publications = new List<CollectionPublisherStatus>();
									collection.CollectionURI = collectionuri_;
									result.Add( collection );
								}

								var info = new CollectionPublisherStatus();
								info.CollectionURI = collectionuri_;
								info.RepositoryURI = reader.GetString( 2 );
								info.LastReplicatedRTS = reader.ReadDateTime( 3 , true );
								info.LastChangeRTS = reader.ReadDateTime( 4 , true );
								info.LastReceivedAT = reader.ReadDateTime( 5 , true );
								info.InstanceKey = reader.ReadBinary( 6 , false );
								collection.Publications.Add( info );
							}
							else
							{
								Warning( true , $"W4265-08: record-type {rtype} was not supported, ignored." );
							}
						}
					}
					while( reader.NextResult() );
				}

				return result;
			}
			catch( Exception ex )
			{
				error = ex;
				throw ex.PreserveStackTrace();
			}
			finally
			{	TraceSQL( db , "M4265-09: DORLERIA procedure [DORLERIA_P_ReplicationQuery]:" , error );
			}
		}

		public static void SetupReplication( DbCommandContext db , string collectionuri , string repositoryuri , byte[] collectionmanifest = null , bool isdisabled = false )
		{
			// The Timestamp parameter is fetched once per call, before the command is prepared.
			var timestamp = UniqueTimeSource.GetUniqueTime();

			Exception error = null;
			try
			{
				db.PrepareProcedure( "DORLERIA_P_ReplicationSetup" );
				db.AddDateTimeParameter( "Timestamp" , timestamp );
				db.AddParameter( "CollectionURI" , collectionuri );
				db.AddParameter( "RepositoryURI" , repositoryuri );
				db.AddParameter( "CollectionManifest" , collectionmanifest );
				// ManifestKey is the SHA-256 of the manifest bytes, or null when no manifest is
				// given, so manifest and key are either both null or both set.
				db.AddParameter( "ManifestKey" , collectionmanifest?.ToSHA256() );
				db.AddParameter( "IsDisabled" , isdisabled );

				db.Command.ExecuteNonQuery();
			}
			catch( Exception ex )
			{
				error = ex;
				throw ex.PreserveStackTrace();
			}
			finally
			{   TraceSQL( db , "M4265-10: DORLERIA procedure [DORLERIA_P_ReplicationSetup]:" , error );
			}
		}

		public static void ReportReplicationStatus( DbCommandContext db , string collectionuri = null , string repositoryuri = null , DateTime rtssubmitted = default , DateTime atapplied = default , string errormessage = null )
		{
			Exception error = null;
			var timestamp = UniqueTimeSource.GetUniqueTime();
			try
			{
				db.PrepareProcedure( "DORLERIA_P_ReplicationReport" );
				db.AddDateTimeParameter( "Timestamp" , timestamp );
				db.AddParameter( "CollectionURI" , collectionuri );
				db.AddParameter( "RepositoryURI" , repositoryuri );
				// Both DateTime arguments default to default(DateTime) and, unlike in Pull, are
				// always bound, so an omitted value is sent as that default instead of being left
				// out.
				db.AddDateTimeParameter( "LastReplicatedRTS" , rtssubmitted );
				db.AddDateTimeParameter( "LastReceivedAT" , atapplied );
				db.AddParameter( "ErrorMessage" , errormessage );

				db.Command.ExecuteNonQuery();
			}
			catch( Exception ex )
			{
				error = ex;
				throw ex.PreserveStackTrace();
			}
			finally
			{	TraceSQL( db , "M4265-60: DORLERIA procedure [DORLERIA_P_ReplicationReport]:" , error );
			}
		}

		public static IEnumerable<StreamReplicationStatus> Pull( DbCommandContext db , string collectionuri , string repositoryuri , bool useaggregate , int recordcountlimit = 20 , DateTime lastrts = default )
		{
			Exception error = null;
			var result = new List<StreamReplicationStatus>();
			try
			{
				db.PrepareProcedure( "DORLERIA_P_Replication_PULL" );
				db.AddParameter( "CollectionURI" , collectionuri );
				// The flag is sent as the integer 1 or 0.
				db.AddParameter( "UseAggregate" , useaggregate ? 1 : 0 );
				db.AddParameter( "RecordCountLimit" , recordcountlimit );

				// RepositoryURI and LastRTS are bound only when supplied; a null URI or a
				// default(DateTime) leaves the parameter off the command entirely.
				if( null != repositoryuri )
					db.AddParameter( "RepositoryURI" , repositoryuri );

				if( default( DateTime ) != lastrts )
					db.AddDateTimeParameter( "LastRTS" , lastrts );

				using( var reader = db.Command.ExecuteReader() )
				{
					do
					{
						while( reader.Read() )
						{
							var item = new StreamReplicationStatus();
							// Columns are read from index 1, so column 0 of each row is not
							// mapped; column 4 holds bytes that are decoded as UTF-8 into Source.
							item.ReplicationTimestamp = reader.ReadDateTime( 1 , false );
							item.ContentClass = reader.ReadInt32( 2 , false );
							item.ContentKey = reader.ReadBinary( 3 , false );
							item.Source = Encoding.UTF8.GetString( reader.ReadBinary( 4 , false ) );
							item.ChangeSetIdentifier = reader.ReadString( 5 , false );
							item.ChangeSetTime = reader.ReadDateTime( 6 , false );
							item.Author = reader.ReadString( 7 , false );
							result.Add( item );
						}
					}
					while( reader.NextResult() );
				}
				return result;
			}
			catch( Exception ex )
			{
				error = ex;
				throw ex.PreserveStackTrace();
			}
			finally
			{	TraceSQL( db , "M4265-61: DORLERIA procedure [DORLERIA_P_Replication_PULL]:" , error , result.ToDebugString() );
			}
		}

		public static void ReportResult( DbCommandContext db , ReplicationResult rr )
		{
			Exception error = null;
			try
			{
				var list = rr.UploadResults;
				// A null or empty UploadResults list skips the procedure entirely, so nothing is
				// prepared or traced.
				if( null != list && 0 < list.Count )
				{
					var at = UniqueTimeSource.GetUniqueTime();
					db.PrepareProcedure( "DORLERIA_P_StreamBinding" );
					db.AddParameter( "Timestamp" , at );
					db.AddParameter( "RepositoryURI" , rr.RepositoryURI );

					// The three per-item parameters are added once with null values, and only
					// their Value is reassigned in the loop, so one prepared command is executed
					// once per upload result.
					var key = db.AddParameter( "StreamKey" , null );
					var succeeded = db.AddParameter( "ReplicationStatus" , null );
					var error_message = db.AddParameter( "ErrorMessage" , null );
					foreach( var ures in list )
					{
						key.Value = ures.StreamKey;
						// ReplicationStatus is 0 for a successful upload and 1 for a failed one;
						// the error text is summarized and then flattened to one line of at most
						// 256 characters.
						succeeded.Value = ures.Success ? 0 : 1;
						error_message.Value = NormalizeErrorMessage( ures.Error?.ToSummaryString() );

						// Traced before each execution and without an error, so it appears only
						// when ShowSQL is on.
						TraceSQL( db , "M5015-21: DORLERIA procedure [DORLERIA_P_StreamBinding]:" );
						db.Command.ExecuteNonQuery();
					}
				}
			}
			catch( Exception ex )
			{
				// A failure here is logged as a warning and not rethrown, so the caller continues;
				// items before the failing one have already been executed.
				error = ex;
				TraceSQL( db , "M5015-21: DORLERIA procedure [DORLERIA_P_StreamBinding]:" , error );
			}
		}

		public static ChangeSetStatus GetChangeSetStatus( DbCommandContext db , string collectionuri , byte[] changesetkey )
		{
			Exception error = null;
			ChangeSetStatus status = null;
			try
			{
				db.PrepareProcedure( "DORLERIA_P_ChangeSetRead" );
				db.AddParameter( "CollectionURI" , collectionuri );
				db.AddParameter( "ChangeSetKey" , changesetkey );

				using( var reader = db.Command.ExecuteReader() )
				{
					do
					{
						while( reader.Read() )
						{
							// Each row overwrites status, so the last row read wins; with no rows
							// the method returns null.
							status = new ChangeSetStatus();
							status.ChangeSetIdentifier = reader.ReadString( 1 , false );
							status.ChangeSetTime = reader.ReadDateTime( 2 , false );
							status.Author = reader.ReadString( 3 , false );
						}
					}
					while( reader.NextResult() );
				}
				return status;
			}
			catch( Exception ex )
			{
				error = ex;
				throw ex.PreserveStackTrace();
			}
			finally
			{	TraceSQL( db , "M4278-10: DORLERIA procedure [DORLERIA_P_ChangeSetRead]:" , error );
			}
		}

		/// <summary>
		/// Normalizes the error message for the ReportResult stored procedure:
		/// new-line characters are replaced with spaces and the text is truncated
		/// to 256 characters.
		/// </summary>
		/// <param name="argument"></param>
		/// <returns></returns>
		private static string NormalizeErrorMessage( string argument )
		{
			if( null == argument )
				return null;

			string text = argument;
			// Each \r and each \n becomes its own space, so a Windows line break turns into two
			// spaces: "a\r\nb" becomes "a  b".
			var result = Regex.Replace( text , @"\n|\r" , m => " " );

			// Truncation runs after the replacement: a 300-character message keeps its first 256
			// characters, and shorter text is returned unchanged.
			return 256 < result.Length ? result.Substring( 0 , 256 ) : result;
		}
	}
}
