/* DORLERIA_P_Replication_PULL: the streams of a collection still to be pushed to a repository,
   those written after the last one pushed there (or after LastRTS), oldest first, at most
   RecordCountLimit; change sets pulled from that repository are not sent back, and with
   UseAggregate those held by an aggregate are left to it:
   StreamID, RTS, ContentClass, ContentKey, StreamLocator, ChangeSetIdentifier, ChangeSetTime,
   Author. */
CREATE PROCEDURE DORLERIA_P_Replication_PULL
	@CollectionURI VARCHAR(1024),
	@UseAggregate INT = 0,
	@RecordCountLimit INT = 20,
	@RepositoryURI VARCHAR(1024) = NULL,
	@LastRTS DATETIME2 = NULL
AS
BEGIN
	DECLARE @CollectionID INT, @RepositoryID INT

	SELECT @CollectionID = CollectionID FROM DORLERIA_COLLECTION WHERE CollectionURI = @CollectionURI
	SET @RecordCountLimit = COALESCE(@RecordCountLimit, 20)
	IF NOT (@RepositoryURI IS NULL)
	BEGIN
		SELECT @RepositoryID = RepositoryID FROM DORLERIA_REPOSITORY WHERE RepositoryURI = @RepositoryURI
		IF @LastRTS IS NULL
			SELECT @LastRTS = LastReplicatedRTS FROM DORLERIA_REPLICATION WHERE CollectionID = @CollectionID AND RepositoryID = @RepositoryID
	END

	SELECT TOP (@RecordCountLimit) s.StreamID, s.RTS, s.ContentClass, ct.ContentKey, l.StreamLocator,
		cs.ChangeSetIdentifier, cs.ChangeSetTime, u.UserName
	FROM DORLERIA_STREAM_REPOSITORY s
		JOIN DORLERIA_CHANGE_SET cs ON cs.ChangeSetID = s.ChangeSetID
		JOIN DORLERIA_USER u ON u.UserID = cs.UserID
		JOIN DORLERIA_CONTENT ct ON ct.ContentID = s.ContentID
		JOIN DORLERIA_STREAM_LOCATOR l ON l.LocatorID = s.LocatorID
	WHERE s.CollectionID = @CollectionID
		AND (@LastRTS IS NULL OR s.RTS > @LastRTS)
		AND (@RepositoryID IS NULL OR cs.OriginalRepositoryID IS NULL OR cs.OriginalRepositoryID <> @RepositoryID)
		AND (@UseAggregate = 0 OR cs.AggregatedBy IS NULL)
	ORDER BY s.RTS
END
