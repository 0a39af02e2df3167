CREATE PROCEDURE CUBE_P_ContentControl
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@ContentKey VARBINARY(32) = NULL,
	@IterationKey INT = NULL,
	@RowCountLimit INT = NULL,
	@URI VARCHAR(512) = NULL,
	@Kind INT = NULL
AS
BEGIN
	DECLARE @ContainerID INT, @ContentID INT
	IF @Action = 'ContainerListing'
	BEGIN
		SELECT 360 AS RecordType, Kind, ContainerURI, LocalPath, CreatedTime, ModifiedTime
			FROM CUBE_CONTENT_CONTAINER ORDER BY ContainerID
		RETURN 0
	END
	IF @Action = 'ContainerRegister'
	BEGIN
		SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
		SELECT @ContainerID = ContainerID FROM CUBE_CONTENT_CONTAINER WHERE ContainerURI = @URI
		IF @ContainerID IS NULL
		BEGIN
			INSERT INTO CUBE_CONTENT_CONTAINER (Kind, ContainerURI, LocalPath, CreatedTime, ModifiedTime)
				VALUES (COALESCE(@Kind, 0), @URI, @URI, @Timestamp, @Timestamp)
			SET @ContainerID = @@IDENTITY
		END
		ELSE
			UPDATE CUBE_CONTENT_CONTAINER SET Kind = COALESCE(@Kind, Kind), ModifiedTime = @Timestamp
				WHERE ContainerID = @ContainerID
		SELECT 360 AS RecordType, Kind, ContainerURI, LocalPath, CreatedTime, ModifiedTime
			FROM CUBE_CONTENT_CONTAINER WHERE ContainerID = @ContainerID
		RETURN 0
	END
	IF @Action = 'ContentListing'
	BEGIN
		-- Contents that are expected to be present: in a local cache or stored in the catalog.
		SELECT TOP (@RowCountLimit) 103 AS RecordType, ContentID, ContentKey, ContentLength,
				CASE WHEN Content IS NULL THEN 0 ELSE 1 END AS HasContent, LocalState
			FROM CUBE_CONTENT
			WHERE ContentID > COALESCE(@IterationKey, 0) AND (LocalState <> 0 OR NOT Content IS NULL)
			ORDER BY ContentID
		RETURN 0
	END
	IF @Action = 'ContentInfo'
	BEGIN
		IF @ContentKey IS NULL
			SET @ContentID = @IterationKey
		ELSE
			SELECT @ContentID = ContentID FROM CUBE_CONTENT WHERE ContentKey = @ContentKey
		SELECT 103 AS RecordType, ContentID, ContentKey, ContentLength,
				CASE WHEN Content IS NULL THEN 0 ELSE 1 END AS HasContent, LocalState
			FROM CUBE_CONTENT WHERE ContentID = @ContentID
		SELECT 114 AS RecordType, c.ContentKey, b.ContainerID, k.ContainerURI, b.InsertedTime
			FROM CUBE_CONTENT_BINDING b
				JOIN CUBE_CONTENT c ON c.ContentID = b.ContentID
				JOIN CUBE_CONTENT_CONTAINER k ON k.ContainerID = b.ContainerID
			WHERE b.ContentID = @ContentID
		-- The active retentions of the content.
		SELECT 102 AS RecordType, p.PolicyOwner, p.StorageGroup, p.Disposition, 1 AS RetentionDisposition, r.StartTime
			FROM CUBE_RETENTION r JOIN CUBE_POLICY p ON p.PolicyID = r.PolicyID
			WHERE r.ContentID = @ContentID AND r.EndTime IS NULL
		RETURN 0
	END
	SELECT 900 AS RecordType, 'E5211-01: content control action ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
	RETURN 1
END
