CREATE PROCEDURE CUBE_P_AnchorSetModified
	@AnchorID INT = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- Every change of an anchor, its attachments or retentions is journaled under a new
	-- replication ID, which replication and backup read from; with an active backup (backup
	-- disposition 200) the change also triggers a backup run.
	DECLARE @RID INT, @JobID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	UPDATE CUBE_ANCHOR SET ModifiedTime = @Timestamp WHERE AnchorID = @AnchorID
	INSERT INTO CUBE_ANCHOR_REPLICATION (AnchorID, RTS) VALUES (@AnchorID, @Timestamp)
	SET @RID = @@IDENTITY
	IF EXISTS (SELECT * FROM CUBE_BACKUP WHERE Disposition = 200)
		EXECUTE @JobID = CUBE_P_JobSchedule @Timestamp, 'BackupTriggerJob', 0, NULL
	RETURN @RID
END
