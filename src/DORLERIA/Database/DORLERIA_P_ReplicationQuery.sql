/* DORLERIA_P_ReplicationQuery: the replication state of the collections (or of the one given)
   with the repositories they are bound to (or the one given; an unbound one is kept disabled),
   grouped by collection: 1 (publisher status), CollectionURI, RepositoryURI, LastReplicatedRTS,
   LastChangeRTS (the latest change set), LastReceivedAT, InstanceKey. */
CREATE PROCEDURE DORLERIA_P_ReplicationQuery
	@CollectionURI VARCHAR(1024) = NULL,
	@RepositoryURI VARCHAR(1024) = NULL
AS
BEGIN
	SELECT 1, c.CollectionURI, r.RepositoryURI, rp.LastReplicatedRTS,
		(SELECT MAX(cs.RTS) FROM DORLERIA_CHANGE_SET cs WHERE cs.CollectionID = c.CollectionID),
		rp.LastReceivedAT, c.InstanceKey
	FROM DORLERIA_REPLICATION rp
		JOIN DORLERIA_COLLECTION c ON c.CollectionID = rp.CollectionID
		JOIN DORLERIA_REPOSITORY r ON r.RepositoryID = rp.RepositoryID
	WHERE rp.IsDisabled = 0 AND (@CollectionURI IS NULL OR c.CollectionURI = @CollectionURI)
		AND (@RepositoryURI IS NULL OR r.RepositoryURI = @RepositoryURI)
	ORDER BY c.CollectionURI, rp.ReplicationID
END
