CREATE PROCEDURE CUBE_P_PolicySetModified
	@PolicyID INT = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- Policy changes are journaled under a new replication ID, as anchor changes are.
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	UPDATE CUBE_POLICY SET ModifiedTime = @Timestamp WHERE PolicyID = @PolicyID
	INSERT INTO CUBE_POLICY_REPLICATION (PolicyID, RTS) VALUES (@PolicyID, @Timestamp)
	RETURN @@IDENTITY
END
