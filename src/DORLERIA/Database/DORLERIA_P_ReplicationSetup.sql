/* DORLERIA_P_ReplicationSetup: binds a collection to a repository it replicates with, or renews
   the binding, keeping the collection manifest received from the repository. */
CREATE PROCEDURE DORLERIA_P_ReplicationSetup
	@Timestamp DATETIME2,
	@CollectionURI VARCHAR(1024),
	@RepositoryURI VARCHAR(1024),
	@CollectionManifest IMAGE = NULL,
	@ManifestKey VARBINARY(32) = NULL,
	@IsDisabled INT = 0
AS
BEGIN
	DECLARE @CollectionID INT, @RepositoryID INT, @ReplicationID INT

	SELECT @CollectionID = CollectionID FROM DORLERIA_COLLECTION WHERE CollectionURI = @CollectionURI
	IF @CollectionID IS NULL
	BEGIN
		RAISERROR('E4265-11: DORLERIA collection was not found.', 16, 1)
		RETURN 1
	END
	EXECUTE @RepositoryID = DORLERIA_P_RepositoryRegister @RepositoryURI, @Timestamp

	SELECT @ReplicationID = ReplicationID FROM DORLERIA_REPLICATION WHERE CollectionID = @CollectionID AND RepositoryID = @RepositoryID
	IF @ReplicationID IS NULL
		INSERT INTO DORLERIA_REPLICATION (CollectionID, RepositoryID, CollectionManifest, ManifestKey, IsDisabled, SetupTime)
			VALUES (@CollectionID, @RepositoryID, @CollectionManifest, @ManifestKey, COALESCE(@IsDisabled, 0), @Timestamp)
	ELSE
		UPDATE DORLERIA_REPLICATION SET CollectionManifest = @CollectionManifest, ManifestKey = @ManifestKey, IsDisabled = COALESCE(@IsDisabled, 0), SetupTime = @Timestamp
		WHERE ReplicationID = @ReplicationID
END
