CREATE PROCEDURE CUBE_P_AttachmentCapture
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@MLID INT = NULL,
	@Affected VARBINARY(512) = NULL,
	@MasterTimestamp DATETIME = NULL,
	@AttachmentKind INT = NULL,
	@ConsensusKey VARBINARY(32) = NULL,
	@Position INT = NULL,
	@ContentType VARCHAR(256) = NULL,
	@Index VARCHAR(256) = NULL,
	@AttachmentKey VARBINARY(32) = NULL,
	@Content VARBINARY(MAX) = NULL,
	@ContentKey VARBINARY(32) = NULL
AS
BEGIN
	-- Captures an attachment of a consensus key, of a master list (kind 1, MLID) or standalone
	-- (kind 2), for the affected member, and selects its attach result (record 101; disposition
	-- 1 inserted, 0 already captured).
	DECLARE @NodeID INT, @ContentID INT, @Disposition INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF @Affected IS NULL OR @ConsensusKey IS NULL OR @AttachmentKey IS NULL OR @ContentKey IS NULL OR @ContentType IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-30: captured attachment member, key, content key and type are required.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	EXECUTE @NodeID = CUBE_P_NetworkNodeRegister NULL, @Affected, NULL, NULL, NULL, @Timestamp
	SELECT @ContentID = ContentID FROM CUBE_CONTENT WHERE ContentKey = @ContentKey
	IF @ContentID IS NULL
	BEGIN
		INSERT INTO CUBE_CONTENT (ContentKey, ContentLength, Content, LocalState, CreatedTime, ModifiedTime)
			VALUES (@ContentKey, DATALENGTH(@Content), @Content, 0, @Timestamp, @Timestamp)
		SET @ContentID = @@IDENTITY
	END
	ELSE IF NOT @Content IS NULL
		UPDATE CUBE_CONTENT SET Content = @Content, ContentLength = DATALENGTH(@Content) WHERE ContentID = @ContentID AND Content IS NULL
	IF EXISTS (SELECT * FROM CUBE_ATTACHMENT_MASTER WHERE NodeID = @NodeID AND AttachmentKey = @AttachmentKey)
		SET @Disposition = 0
	ELSE
	BEGIN
		INSERT INTO CUBE_ATTACHMENT_MASTER (MasterID, NodeID, ConsensusKey, AttachmentKey, AttachmentKind, Position, MasterTimestamp, ContentType, ContentIndex, ContentID, CaptureTimestamp)
			VALUES (CASE WHEN @MLID = 0 THEN NULL ELSE @MLID END, @NodeID, @ConsensusKey, @AttachmentKey, COALESCE(@AttachmentKind, 2), COALESCE(@Position, 0),
				COALESCE(@MasterTimestamp, @Timestamp), @ContentType, @Index, @ContentID, @Timestamp)
		SET @Disposition = 1
	END
	SELECT 101 AS RecordType, c.ContentKey, x.CaptureTimestamp AS InsertTime, x.CaptureTimestamp AS UpdateTime, x.ContentType,
			COALESCE(x.ContentIndex, '') AS ContentIndex, c.Content, @Disposition AS Disposition
		FROM CUBE_ATTACHMENT_MASTER x JOIN CUBE_CONTENT c ON c.ContentID = x.ContentID
		WHERE x.NodeID = @NodeID AND x.AttachmentKey = @AttachmentKey
	RETURN 0
END
