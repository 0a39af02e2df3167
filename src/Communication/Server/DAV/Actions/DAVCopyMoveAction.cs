/*
 * Carries out WebDAV COPY and MOVE, with the mode fixed by the constructor flag from each
 * subclass. Execute checks preconditions and locks on the source only for a move. CheckDestination
 * then reads the Destination and Overwrite headers on first use and validates the target and its
 * parent. The file system then copies or moves, and the status is 204 when an existing target was
 * replaced or 201 when a new one was created.
 */
using System;
using System.Linq;

using Common;

using Communication.Interfaces;
using Communication.Server.DAV.Abstract;

namespace Communication.Server.DAV.Actions
{
	internal abstract class DAVCopyMoveAction : DAVAction
	{
		protected bool IsOverwrite => _isoverwrite.Value;

		protected bool Overwriting { get; set; }

		protected string[] Destination => _destination.Value;

		private readonly Lazy<string[]> _destination;

		private readonly Lazy<bool> _isoverwrite;

		private bool IsMove { get; }

		protected DAVCopyMoveAction(DAVContext davc, bool ismove)
			: base(davc)
		{
			IsMove = ismove;
			_destination = new Lazy<string[]>(ValidateDestination);
			_isoverwrite = new Lazy<bool>(ValidateIsOverwrite);
		}

		private bool ValidateIsOverwrite()
		{
			bool answer;
			string header = Request.Headers["Overwrite"];
			header = string.IsNullOrWhiteSpace(header) ? null : header.Trim();
			header = header?.ToLower();
			// Only T counts, in any case and with surrounding spaces; a missing header, F or
			// anything else gives false.
			answer = header == "t";
			Trace(true, "M4329-20: using [Overwrite] " + answer.ToString() + ".", Array.Empty<object>());
			return answer;
		}

		private string[] ValidateDestination()
		{
			string[] target;
			if (!Uri.TryCreate(Request.Headers["Destination"], UriKind.Absolute, out var reference))
			{
				throw new ArgumentException("E4329-07: malformed destination header.");
			}
			// The query is dropped, then the text is unescaped twice, so %2520 ends as a space,
			// and normalized to Unicode form C before becoming path segments.
			string url = reference.AbsoluteUri.Split('?').FirstOrDefault();
			url = Uri.UnescapeDataString(url);
			url = Uri.UnescapeDataString(url);
			url = url.Normalize();
			target = ConvertExternalPath(url);
			Trace(ShowValidation, "M4329-08: using [Destination] " + target.ToPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".", Array.Empty<object>());
			return target;
		}

		public override void Execute()
		{
			IDAVObject info;
			string[] destination = null;
			string method = IsMove ? "MOVE" : "COPY";
			Exception error = null;
			try
			{
				info = Info;
				if (IsMove)
				{
					CheckPreconditionsAndLocks(info, checkLock: true);
				}
				destination = CheckDestination();
				FileSystem.CopyMove(info, destination, IsMove);
				Response.StatusCode = (Overwriting ? 204 : 201);
			}
			catch (Exception ex)
			{
				error = ex;
				throw ex.PreserveStackTrace();
			}
			finally
			{
				TraceSummary(method, error, " -> " + ((destination != null) ? destination.ToRootedPath() : null));
			}
		}

		private string[] CheckDestination()
		{
			string[] destination = Destination;
			// An empty segment list, the root, gives 403. The 412 check runs before the lock
			// check, so an existing target without Overwrite T fails with 412 even if locked. For
			// target a/b the parent a must exist and be a collection, else 409.
			if (destination.Length < 1)
			{
				throw new DAVException(403);
			}
			IDAVObject single = FileSystem.GetSingle(destination, false);
			Overwriting = single.IsExisting;
			if (Overwriting && !IsOverwrite)
			{
				throw new DAVException(412);
			}
			CheckPreconditionsAndLocks(single, checkLock: true);
			IDAVObject parent = FileSystem.GetSingle(destination.Take(destination.Length - 1).ToArray(), false);
			if (parent == null || !parent.IsCollection)
			{
				throw new DAVException(409);
			}
			return destination;
		}
	}
}
