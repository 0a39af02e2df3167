CREATE PROCEDURE CUBE_P_BackupControl
	@Action VARCHAR(32) = NULL,
	@Timestamp DATETIME = NULL,
	@BackupLabel VARCHAR(64) = NULL,
	@MediaURI VARCHAR(512) = NULL,
	@Disposition INT = NULL,
	@BackupID INT = NULL,
	@ErrorMessage VARCHAR(MAX) = NULL
AS
BEGIN
	-- Backup registrations by label (backup dispositions: 100 disabled, 200 active, 500 failed):
	-- setup registers one and selects its status (record 350), listing selects all, inquiry one
	-- by ID or label, report records the outcome of a backup run.
	DECLARE @JobID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF @Action = 'setup'
	BEGIN
		IF @BackupLabel IS NULL
		BEGIN
			SELECT 900 AS RecordType, 'E5211-22: backup label required.' AS ErrorMessage, 6 AS StatusCode
			RETURN 1
		END
		SELECT @BackupID = BackupID FROM CUBE_BACKUP WHERE BackupLabel = @BackupLabel
		IF @BackupID IS NULL
		BEGIN
			INSERT INTO CUBE_BACKUP (BackupLabel, MediaURI, Disposition, CreatedTime, ModifiedTime)
				VALUES (@BackupLabel, @MediaURI, COALESCE(@Disposition, 0), @Timestamp, @Timestamp)
			SET @BackupID = @@IDENTITY
		END
		ELSE
			UPDATE CUBE_BACKUP SET MediaURI = @MediaURI, Disposition = COALESCE(@Disposition, 0), ErrorMessage = NULL, ModifiedTime = @Timestamp
				WHERE BackupID = @BackupID
		IF @Disposition = 200
			EXECUTE @JobID = CUBE_P_JobSchedule @Timestamp, 'BackupTriggerJob', 0, NULL
		SELECT 350 AS RecordType, BackupID, BackupLabel, MediaURI, Disposition, CreatedTime, ModifiedTime, BackupParameters
			FROM CUBE_BACKUP WHERE BackupID = @BackupID
		RETURN 0
	END
	IF @Action = 'listing'
	BEGIN
		SELECT 350 AS RecordType, BackupID, BackupLabel, MediaURI, Disposition, CreatedTime, ModifiedTime, BackupParameters
			FROM CUBE_BACKUP ORDER BY BackupID
		RETURN 0
	END
	IF @Action = 'inquiry'
	BEGIN
		SELECT 350 AS RecordType, BackupID, BackupLabel, MediaURI, Disposition, CreatedTime, ModifiedTime, BackupParameters
			FROM CUBE_BACKUP WHERE BackupID = @BackupID OR (@BackupID IS NULL AND BackupLabel = @BackupLabel)
		RETURN 0
	END
	IF @Action = 'report'
	BEGIN
		UPDATE CUBE_BACKUP SET Disposition = @Disposition, ErrorMessage = @ErrorMessage, ModifiedTime = @Timestamp
			WHERE BackupID = @BackupID
		RETURN 0
	END
	SELECT 900 AS RecordType, 'E5211-23: backup action ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
	RETURN 1
END
