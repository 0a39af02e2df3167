/*
 * One history entry: who acted, when, and the event kind as both an enum and text.
 */
#region Using directives

using System;

#endregion

namespace DORLERIA.Publications.Data;

public class PublicationHistoryRecord
{
	public string Actor;
	public DateTime EventTime;
	public PublicationEventKind EventKind;
	public string EventKindText;
}
