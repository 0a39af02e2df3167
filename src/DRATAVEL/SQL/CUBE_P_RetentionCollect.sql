CREATE PROCEDURE CUBE_P_RetentionCollect
	@Timestamp DATETIME = NULL,
	@PolicyID INT = NULL
AS
BEGIN
	-- Collects the ended retentions of a policy into the retention history; a content in a local
	-- cache that no retention holds any more gets a content cleanup job.
	DECLARE @ContentID INT, @Next INT, @Retentions INT, @Contents INT, @JobID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF NOT EXISTS (SELECT * FROM CUBE_POLICY WHERE PolicyID = @PolicyID)
	BEGIN
		SELECT 900 AS RecordType, 'E5211-24: retention policy was not found.' AS ErrorMessage, 1 AS StatusCode
		RETURN 1
	END
	SET @Retentions = (SELECT COUNT(*) FROM CUBE_RETENTION WHERE PolicyID = @PolicyID AND NOT EndTime IS NULL)
	SET @Contents = 0
	SET @ContentID = 0
	WHILE 1 = 1
	BEGIN
		SET @Next = NULL
		SELECT @Next = MIN(ContentID) FROM CUBE_RETENTION WHERE PolicyID = @PolicyID AND NOT EndTime IS NULL AND ContentID > @ContentID
		IF @Next IS NULL
			BREAK
		SET @ContentID = @Next
		IF NOT EXISTS (SELECT * FROM CUBE_RETENTION WHERE ContentID = @ContentID AND EndTime IS NULL)
			AND EXISTS (SELECT * FROM CUBE_CONTENT WHERE ContentID = @ContentID AND LocalState <> 0)
		BEGIN
			EXECUTE @JobID = CUBE_P_JobSchedule @Timestamp, 'ContentCleanup', @ContentID, NULL
			SET @Contents = @Contents + 1
		END
	END
	INSERT INTO CUBE_RETENTION_HISTORY (RetentionID, PolicyID, ItemKind, ItemKey, StartTime, EndTime, CollectTime)
		SELECT RetentionID, PolicyID, ItemKind, ItemKey, StartTime, EndTime, @Timestamp FROM CUBE_RETENTION
			WHERE PolicyID = @PolicyID AND NOT EndTime IS NULL
	DELETE FROM CUBE_RETENTION WHERE PolicyID = @PolicyID AND NOT EndTime IS NULL
	UPDATE CUBE_POLICY SET LastCollected = @Timestamp WHERE PolicyID = @PolicyID
	INSERT INTO CUBE_POLICY_COLLECT (PolicyID, CollectTime, NumberOfRetentions, NumberOfContents) VALUES (@PolicyID, @Timestamp, @Retentions, @Contents)
	RETURN 0
END
