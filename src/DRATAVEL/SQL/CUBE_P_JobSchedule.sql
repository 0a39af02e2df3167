CREATE PROCEDURE CUBE_P_JobSchedule
	@Timestamp DATETIME = NULL,
	@JobType VARCHAR(64) = NULL,
	@SubjectID INT = NULL,
	@JobParameters VARCHAR(MAX) = NULL
AS
BEGIN
	-- The job is due at once (job disposition 100: scheduled); a job of the same type and subject
	-- that is still scheduled is not added twice. Returns the job ID.
	DECLARE @JobID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	SET @SubjectID = COALESCE(@SubjectID, 0)
	SELECT @JobID = JobID FROM CUBE_JOB WHERE JobType = @JobType AND SubjectID = @SubjectID AND Disposition = 100
	IF @JobID IS NULL
	BEGIN
		INSERT INTO CUBE_JOB (JobType, SubjectID, JobParameters, Disposition, DueTime, CreatedTime, ModifiedTime)
			VALUES (@JobType, @SubjectID, @JobParameters, 100, @Timestamp, @Timestamp, @Timestamp)
		SET @JobID = @@IDENTITY
	END
	RETURN @JobID
END
