/* DORLERIA_P_ReplicationControl: 'retransmit' has the next push of a collection send its
   streams to its repositories (or to the one given) again, from the first. */
CREATE PROCEDURE DORLERIA_P_ReplicationControl
	@CollectionURI VARCHAR(1024),
	@Action VARCHAR(32),
	@RepositoryURI VARCHAR(1024) = NULL
AS
BEGIN
	IF @Action = 'retransmit'
		UPDATE DORLERIA_REPLICATION SET LastReplicatedRTS = NULL
		WHERE CollectionID IN (SELECT CollectionID FROM DORLERIA_COLLECTION WHERE CollectionURI = @CollectionURI)
			AND (@RepositoryURI IS NULL OR RepositoryID IN (SELECT RepositoryID FROM DORLERIA_REPOSITORY WHERE RepositoryURI = @RepositoryURI))
	ELSE
		RAISERROR('E4265-13: DORLERIA replication action was not supported.', 16, 1)
END
