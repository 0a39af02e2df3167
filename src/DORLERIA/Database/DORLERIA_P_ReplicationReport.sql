/* DORLERIA_P_ReplicationReport: records the progress of replicating a collection with a
   repository: the time of the last stream pushed and of the last publication pulled, each only
   when given, and the error of the last attempt. */
CREATE PROCEDURE DORLERIA_P_ReplicationReport
	@Timestamp DATETIME2,
	@CollectionURI VARCHAR(1024),
	@RepositoryURI VARCHAR(1024),
	@LastReplicatedRTS DATETIME2 = NULL,
	@LastReceivedAT DATETIME2 = NULL,
	@ErrorMessage VARCHAR(256) = NULL
AS
BEGIN
	UPDATE DORLERIA_REPLICATION
	SET LastReplicatedRTS = COALESCE(@LastReplicatedRTS, LastReplicatedRTS),
		LastReceivedAT = COALESCE(@LastReceivedAT, LastReceivedAT),
		ErrorMessage = @ErrorMessage,
		ReportTime = @Timestamp
	WHERE CollectionID IN (SELECT CollectionID FROM DORLERIA_COLLECTION WHERE CollectionURI = @CollectionURI)
		AND RepositoryID IN (SELECT RepositoryID FROM DORLERIA_REPOSITORY WHERE RepositoryURI = @RepositoryURI)
	IF @@ROWCOUNT = 0
		RAISERROR('E4265-12: DORLERIA replication was not found.', 16, 1)
END
