CREATE PROCEDURE CUBE_P_JobReport
	@Timestamp DATETIME = NULL,
	@JobID INT = NULL,
	@Disposition INT = NULL,
	@ErrorMessage VARCHAR(MAX) = NULL
AS
BEGIN
	-- A reported job (job disposition 200 succeeded, 400 failed) moves to the job history.
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF NOT EXISTS (SELECT * FROM CUBE_JOB WHERE JobID = @JobID)
	BEGIN
		SELECT 900 AS RecordType, 'E5211-21: job was not found.' AS ErrorMessage, 1 AS StatusCode
		RETURN 1
	END
	INSERT INTO CUBE_JOB_HISTORY (JobID, JobType, SubjectID, Disposition, DueTime, ReportTime, ErrorMessage)
		SELECT JobID, JobType, SubjectID, COALESCE(@Disposition, 200), DueTime, @Timestamp, @ErrorMessage FROM CUBE_JOB WHERE JobID = @JobID
	DELETE FROM CUBE_JOB WHERE JobID = @JobID
	RETURN 0
END
