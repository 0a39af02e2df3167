CREATE PROCEDURE CUBE_P_JobFetch
	@Timestamp DATETIME = NULL,
	@After DATETIME = NULL,
	@MaxCount INT = NULL
AS
BEGIN
	-- The jobs due after the given time and by now, earliest first, at most MaxCount (job status
	-- records 109); each is marked running (job disposition 130). A running job that was never
	-- reported is fetched again by a job manager that starts over.
	DECLARE @JobID INT, @DueTime DATETIME, @Count INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	SET @After = COALESCE(@After, '2000-01-01')
	SET @Count = 0
	WHILE @Count < COALESCE(@MaxCount, 1)
	BEGIN
		SET @JobID = NULL
		SELECT TOP 1 @JobID = JobID, @DueTime = DueTime FROM CUBE_JOB
			WHERE DueTime > @After AND DueTime <= @Timestamp
			ORDER BY DueTime, JobID
		IF @JobID IS NULL
			BREAK
		UPDATE CUBE_JOB SET Disposition = 130, ModifiedTime = @Timestamp WHERE JobID = @JobID
		SELECT 109 AS RecordType, JobID, JobType, DueTime, JobParameters, SubjectID FROM CUBE_JOB WHERE JobID = @JobID
		SET @After = @DueTime
		SET @Count = @Count + 1
	END
	RETURN 0
END
