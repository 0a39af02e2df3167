CREATE PROCEDURE CUBE_P_ContentReport
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@ContentKey VARBINARY(32) = NULL,
	@ContentKey20 VARCHAR(20) = NULL,
	@ContentLength BIGINT = NULL,
	@ContainerURI VARCHAR(512) = NULL,
	@ContainerKind INT = NULL,
	@Content VARBINARY(MAX) = NULL
AS
BEGIN
	-- Records a content event: inserted into or deleted from a local cache container, or written
	-- by replication (with its bytes when they are kept in the catalog).
	DECLARE @ContentID INT, @ContainerID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF NOT (@Action = 'LocalCacheInserted' OR @Action = 'LocalCacheDeleted' OR @Action = 'ReplicationWrite')
	BEGIN
		SELECT 900 AS RecordType, 'E5211-02: content event ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	SELECT @ContentID = ContentID FROM CUBE_CONTENT WHERE ContentKey = @ContentKey
	IF @ContentID IS NULL
	BEGIN
		INSERT INTO CUBE_CONTENT (ContentKey, ContentKey20, ContentLength, Content, LocalState, CreatedTime, ModifiedTime)
			VALUES (@ContentKey, @ContentKey20, @ContentLength, @Content, 0, @Timestamp, @Timestamp)
		SET @ContentID = @@IDENTITY
		-- replicated retentions may have come before their content
		UPDATE CUBE_RETENTION SET ContentID = @ContentID WHERE ItemKey = @ContentKey AND ItemKind = 0 AND ContentID IS NULL
	END
	ELSE
		UPDATE CUBE_CONTENT SET ContentLength = COALESCE(@ContentLength, ContentLength), Content = COALESCE(@Content, Content), ModifiedTime = @Timestamp
			WHERE ContentID = @ContentID
	IF NOT @ContainerURI IS NULL
	BEGIN
		SELECT @ContainerID = ContainerID FROM CUBE_CONTENT_CONTAINER WHERE ContainerURI = @ContainerURI
		IF @ContainerID IS NULL AND @Action = 'LocalCacheInserted'
		BEGIN
			INSERT INTO CUBE_CONTENT_CONTAINER (Kind, ContainerURI, LocalPath, CreatedTime, ModifiedTime)
				VALUES (COALESCE(@ContainerKind, 0), @ContainerURI, @ContainerURI, @Timestamp, @Timestamp)
			SET @ContainerID = @@IDENTITY
		END
	END
	IF @Action = 'LocalCacheInserted'
	BEGIN
		IF NOT @ContainerID IS NULL AND NOT EXISTS (SELECT * FROM CUBE_CONTENT_BINDING WHERE ContentID = @ContentID AND ContainerID = @ContainerID)
			INSERT INTO CUBE_CONTENT_BINDING (ContentID, ContainerID, InsertedTime) VALUES (@ContentID, @ContainerID, @Timestamp)
		UPDATE CUBE_CONTENT SET LocalState = 1 WHERE ContentID = @ContentID
	END
	IF @Action = 'LocalCacheDeleted'
	BEGIN
		IF @ContainerID IS NULL
			DELETE FROM CUBE_CONTENT_BINDING WHERE ContentID = @ContentID
		ELSE
			DELETE FROM CUBE_CONTENT_BINDING WHERE ContentID = @ContentID AND ContainerID = @ContainerID
		IF NOT EXISTS (SELECT * FROM CUBE_CONTENT_BINDING WHERE ContentID = @ContentID)
			UPDATE CUBE_CONTENT SET LocalState = 0 WHERE ContentID = @ContentID
	END
	SELECT 103 AS RecordType, ContentID, ContentKey, ContentLength,
			CASE WHEN Content IS NULL THEN 0 ELSE 1 END AS HasContent, LocalState
		FROM CUBE_CONTENT WHERE ContentID = @ContentID
	RETURN 0
END
