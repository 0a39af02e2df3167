/* DORLERIA_P_CollectionBindings: the repositories a collection replicates with (ReplicationID,
   RepositoryURI). */
CREATE PROCEDURE DORLERIA_P_CollectionBindings
	@CollectionURI VARCHAR(1024)
AS
BEGIN
	SELECT rp.ReplicationID, r.RepositoryURI
	FROM DORLERIA_REPLICATION rp
		JOIN DORLERIA_COLLECTION c ON c.CollectionID = rp.CollectionID
		JOIN DORLERIA_REPOSITORY r ON r.RepositoryID = rp.RepositoryID
	WHERE c.CollectionURI = @CollectionURI AND rp.IsDisabled = 0
	ORDER BY rp.ReplicationID
END
