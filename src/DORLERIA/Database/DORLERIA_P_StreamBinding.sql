/* DORLERIA_P_StreamBinding: records the outcome of uploading a stream to a repository
   (ReplicationStatus 0 uploaded, 1 failed); the latest outcome replaces an earlier one. */
CREATE PROCEDURE DORLERIA_P_StreamBinding
	@Timestamp DATETIME2,
	@RepositoryURI VARCHAR(1024),
	@StreamKey VARBINARY(64),
	@ReplicationStatus INT,
	@ErrorMessage VARCHAR(256) = NULL
AS
BEGIN
	DECLARE @RepositoryID INT, @BindingID INT

	EXECUTE @RepositoryID = DORLERIA_P_RepositoryRegister @RepositoryURI, @Timestamp

	SELECT @BindingID = BindingID FROM DORLERIA_STREAM_BINDING WHERE StreamKey = @StreamKey AND RepositoryID = @RepositoryID
	IF @BindingID IS NULL
		INSERT INTO DORLERIA_STREAM_BINDING (StreamKey, RepositoryID, ReplicationStatus, ErrorMessage, BindingTime)
			VALUES (@StreamKey, @RepositoryID, @ReplicationStatus, @ErrorMessage, @Timestamp)
	ELSE
		UPDATE DORLERIA_STREAM_BINDING SET ReplicationStatus = @ReplicationStatus, ErrorMessage = @ErrorMessage, BindingTime = @Timestamp
		WHERE BindingID = @BindingID
END
