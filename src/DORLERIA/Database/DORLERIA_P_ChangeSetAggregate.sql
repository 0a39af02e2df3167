/* DORLERIA_P_ChangeSetAggregate: the steps of aggregating the change sets of a collection.
   'read-pending': the local change sets after ChangeSetID that no aggregate holds yet, at most
   LimitOfRecords (ChangeSetID, Author); 'read-changes': the changes of change set ChangeSetID,
   in the columns of DORLERIA_P_CollectionRead with whole item paths; 'discard-change-set': marks
   change set ChangeSetID as held by the aggregate AggregatedBy. */
CREATE PROCEDURE DORLERIA_P_ChangeSetAggregate
	@Action VARCHAR(32),
	@CollectionURI VARCHAR(1024),
	@ChangeSetID INT,
	@LimitOfRecords INT = 100,
	@AggregatedBy INT = NULL
AS
BEGIN
	DECLARE @CollectionID INT

	SELECT @CollectionID = CollectionID FROM DORLERIA_COLLECTION WHERE CollectionURI = @CollectionURI
	SET @LimitOfRecords = COALESCE(@LimitOfRecords, 100)

	IF @Action = 'read-pending'
		SELECT TOP (@LimitOfRecords) cs.ChangeSetID, u.UserName
		FROM DORLERIA_CHANGE_SET cs
			JOIN DORLERIA_USER u ON u.UserID = cs.UserID
		WHERE cs.CollectionID = @CollectionID AND cs.ChangeSetID > @ChangeSetID
			AND cs.IsAggregate = 0 AND cs.AggregatedBy IS NULL AND cs.OriginalRepositoryID IS NULL
		ORDER BY cs.ChangeSetID
	ELSE IF @Action = 'read-changes'
		SELECT n.NameID, n.ItemPath, c.Kind, c.IncarnationTime, c.ChangeTime, ct.ContentKey, r.RepositoryURI, l.StreamLocator,
			u.UserName, c.FileSize, c.ContainerTime, c.RTS, n.Depth, COALESCE(s.IsAggregated, 0)
		FROM DORLERIA_CHANGE c
			JOIN DORLERIA_NAME n ON n.NameID = c.NameID
			JOIN DORLERIA_USER u ON u.UserID = c.UserID
			LEFT JOIN DORLERIA_CONTENT ct ON ct.ContentID = c.ContentID
			LEFT JOIN DORLERIA_STREAM_REPOSITORY s ON s.ChangeSetID = c.ChangeSetID AND s.ContentID = c.ContentID AND s.ContentClass = 0
			LEFT JOIN DORLERIA_STREAM_LOCATOR l ON l.LocatorID = s.LocatorID
			LEFT JOIN DORLERIA_REPOSITORY r ON r.RepositoryID = s.RepositoryID
		WHERE c.ChangeSetID = @ChangeSetID AND n.CollectionID = @CollectionID
		ORDER BY n.SortKey
	ELSE IF @Action = 'discard-change-set'
		UPDATE DORLERIA_CHANGE_SET SET AggregatedBy = @AggregatedBy WHERE ChangeSetID = @ChangeSetID AND CollectionID = @CollectionID
	ELSE
		RAISERROR('E4930-05: DORLERIA aggregation action was not supported.', 16, 1)
END
