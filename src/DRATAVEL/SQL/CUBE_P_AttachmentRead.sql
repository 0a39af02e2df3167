CREATE PROCEDURE CUBE_P_AttachmentRead
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@ActiveMember VARCHAR(512) = NULL,
	@ConsensusKey VARBINARY(32) = NULL,
	@ConsensusKey20 VARCHAR(20) = NULL,
	@NotBefore DATETIME = NULL,
	@NotAfter DATETIME = NULL,
	@Fetch INT = NULL,
	@ContentType VARCHAR(256) = NULL,
	@Direction INT = NULL
AS
BEGIN
	-- The captured attachments of a consensus key (records 101) by master time within the given
	-- bounds: oldest first going forward (direction 1), newest first going backward; Fetch limits
	-- the count.
	IF @Fetch IS NULL OR @Fetch <= 0
		SET @Fetch = 2147483647
	IF @Direction = 1
		SELECT TOP (@Fetch) 101 AS RecordType, c.ContentKey, x.CaptureTimestamp AS InsertTime, x.CaptureTimestamp AS UpdateTime, x.ContentType,
				COALESCE(x.ContentIndex, '') AS ContentIndex, c.Content, 0 AS Disposition
			FROM CUBE_ATTACHMENT_MASTER x JOIN CUBE_CONTENT c ON c.ContentID = x.ContentID
			WHERE x.ConsensusKey = @ConsensusKey AND (@NotBefore IS NULL OR x.MasterTimestamp >= @NotBefore) AND (@NotAfter IS NULL OR x.MasterTimestamp <= @NotAfter)
				AND (@ContentType IS NULL OR x.ContentType = @ContentType)
			ORDER BY x.MasterTimestamp, x.Position, x.AttachmentMasterID
	ELSE
		SELECT TOP (@Fetch) 101 AS RecordType, c.ContentKey, x.CaptureTimestamp AS InsertTime, x.CaptureTimestamp AS UpdateTime, x.ContentType,
				COALESCE(x.ContentIndex, '') AS ContentIndex, c.Content, 0 AS Disposition
			FROM CUBE_ATTACHMENT_MASTER x JOIN CUBE_CONTENT c ON c.ContentID = x.ContentID
			WHERE x.ConsensusKey = @ConsensusKey AND (@NotBefore IS NULL OR x.MasterTimestamp >= @NotBefore) AND (@NotAfter IS NULL OR x.MasterTimestamp <= @NotAfter)
				AND (@ContentType IS NULL OR x.ContentType = @ContentType)
			ORDER BY x.MasterTimestamp DESC, x.Position DESC, x.AttachmentMasterID DESC
	RETURN 0
END
