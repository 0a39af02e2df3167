CREATE PROCEDURE CUBE_P_ConfigurationControl
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@Argument1 INT = NULL,
	@Argument2S VARCHAR(512) = NULL,
	@Argument2Key VARBINARY(32) = NULL,
	@Argument2Key20 VARCHAR(20) = NULL
AS
BEGIN
	-- Sets the storage key, the repository location or the owner (by certificate ID, who gets all
	-- permissions) and selects the storage status.
	DECLARE @ConfigurationID INT, @UserID INT, @ReplicationSequence INT, @LastModified DATETIME
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	SELECT @ConfigurationID = MIN(ConfigurationID) FROM CUBE_CONFIGURATION
	IF @ConfigurationID IS NULL
	BEGIN
		INSERT INTO CUBE_CONFIGURATION (SchemaVersion, CreatedTime, ModifiedTime) VALUES ('1.0.5211.5', @Timestamp, @Timestamp)
		SET @ConfigurationID = @@IDENTITY
	END
	IF @Action = 'StorageKeyAssign'
		UPDATE CUBE_CONFIGURATION SET StorageKey = @Argument2Key, StorageName = @Argument2Key20, ModifiedTime = @Timestamp
			WHERE ConfigurationID = @ConfigurationID
	ELSE IF @Action = 'RepositoryLocationSet'
		UPDATE CUBE_CONFIGURATION SET RepositoryLocation = @Argument2S, ModifiedTime = @Timestamp
			WHERE ConfigurationID = @ConfigurationID
	ELSE IF @Action = 'RepositoryOwnerSet'
	BEGIN
		SELECT @UserID = UserID FROM CUBE_CERTIFICATE WHERE CertificateID = @Argument1
		IF @UserID IS NULL
		BEGIN
			SELECT 900 AS RecordType, 'E5211-12: owner certificate was not found.' AS ErrorMessage, 1 AS StatusCode
			RETURN 1
		END
		UPDATE CUBE_CONFIGURATION SET OwnerCertificateID = @Argument1, ModifiedTime = @Timestamp
			WHERE ConfigurationID = @ConfigurationID
		IF NOT EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = 65535)
			INSERT INTO CUBE_USER_PRIVILEGE (UserID, PermissionLevel, CreatedTime) VALUES (@UserID, 65535, @Timestamp)
	END
	ELSE
	BEGIN
		SELECT 900 AS RecordType, 'E5211-13: configuration action ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	SELECT @ReplicationSequence = MAX(RID), @LastModified = MAX(RTS) FROM CUBE_ANCHOR_REPLICATION
	SELECT 106 AS RecordType, StorageKey, StorageName, SchemaVersion, COALESCE(@LastModified, ModifiedTime) AS LastModified,
			COALESCE(@ReplicationSequence, 0) AS ReplicationSequence
		FROM CUBE_CONFIGURATION WHERE ConfigurationID = @ConfigurationID
	RETURN 0
END
