CREATE PROCEDURE CUBE_P_ReplicationRead
	@Action VARCHAR(32) = NULL,
	@RTSAfter DATETIME = NULL,
	@RTSBefore DATETIME = NULL,
	@RID INT = NULL,
	@MaxCount INT = NULL,
	@EntityKind VARCHAR(32) = NULL,
	@EntityKey VARBINARY(32) = NULL
AS
BEGIN
	-- One batch of replication records of the catalog, of one anchor or of one policy, changed
	-- after RTSAfter (exclusive) up to RTSBefore: a header (300), then each changed anchor with
	-- its whole state, in the order of the time and then the replication ID of its last change,
	-- after the change RID names (at most MaxCount anchors when it is positive): the anchor
	-- (301), its attachments (302), each followed by its access
	-- entries (306) and signature (304), the policies (305) and the retentions (303); the first
	-- batch of the catalog also carries the changed policies with their content retentions. The
	-- trailer (349) gives the last replication ID and time read; it is effective once a batch
	-- finds nothing more.
	DECLARE @StorageKey VARBINARY(32), @EntityID INT, @NextRID INT, @LastRID INT, @AnchorID INT, @AttachmentID INT, @PolicyID INT, @Next INT,
		@RTS DATETIME, @LastRTS DATETIME, @Count INT, @Emitted INT, @R INT
	SET @RID = COALESCE(@RID, 0)
	SET @EntityKind = COALESCE(@EntityKind, 'catalog')
	SET @Count = 0
	SET @Emitted = 0
	SET @LastRID = 0
	SELECT @StorageKey = StorageKey FROM CUBE_CONFIGURATION WHERE ConfigurationID = (SELECT MIN(ConfigurationID) FROM CUBE_CONFIGURATION)
	SELECT 300 AS RecordType, @StorageKey AS StorageKey, @RID AS RID, CASE WHEN @RID = 0 THEN 1 ELSE 0 END AS IsEffective, @RTSAfter AS AfterRTS
	IF @EntityKind = 'anchor'
		SELECT @EntityID = AnchorID FROM CUBE_ANCHOR WHERE AnchorKey = @EntityKey
	IF @EntityKind = 'policy'
		SELECT @EntityID = PolicyID FROM CUBE_POLICY WHERE PolicyKey = @EntityKey
	IF (@EntityKind = 'catalog' AND @RID = 0) OR @EntityKind = 'policy'
	BEGIN
		SET @PolicyID = 0
		WHILE 1 = 1
		BEGIN
			SET @Next = NULL
			SELECT @Next = MIN(PolicyID) FROM CUBE_POLICY_REPLICATION
				WHERE PolicyID > @PolicyID AND (@RTSAfter IS NULL OR RTS > @RTSAfter) AND (@RTSBefore IS NULL OR RTS <= @RTSBefore)
					AND (@EntityKind <> 'policy' OR PolicyID = @EntityID)
			IF @Next IS NULL
				BREAK
			SET @PolicyID = @Next
			SELECT @RTS = MAX(RTS) FROM CUBE_POLICY_REPLICATION
				WHERE PolicyID = @PolicyID AND (@RTSBefore IS NULL OR RTS <= @RTSBefore)
			IF @LastRTS IS NULL OR @LastRTS < @RTS
				SET @LastRTS = @RTS
			EXECUTE @R = CUBE_P_RR_Policy @PolicyID
			EXECUTE @R = CUBE_P_RR_Retentions NULL, @PolicyID
			SET @Emitted = @Emitted + 1
		END
	END
	SELECT @RTS = RTS FROM CUBE_ANCHOR_REPLICATION WHERE RID = @RID
	WHILE @EntityKind <> 'policy' AND (COALESCE(@MaxCount, 0) <= 0 OR @Count < @MaxCount)
	BEGIN
		-- the next anchor by the time, then the replication ID, of its last change in the window
		SET @NextRID = NULL
		SELECT TOP 1 @NextRID = j.RID FROM CUBE_ANCHOR_REPLICATION j
			WHERE (@RID = 0 OR j.RTS > @RTS OR (j.RTS = @RTS AND j.RID > @RID))
				AND (@RTSAfter IS NULL OR j.RTS > @RTSAfter) AND (@RTSBefore IS NULL OR j.RTS <= @RTSBefore)
				AND (@EntityKind <> 'anchor' OR j.AnchorID = @EntityID)
				AND NOT EXISTS (SELECT * FROM CUBE_ANCHOR_REPLICATION k
					WHERE k.AnchorID = j.AnchorID AND k.RID > j.RID AND (@RTSBefore IS NULL OR k.RTS <= @RTSBefore))
			ORDER BY j.RTS, j.RID
		IF @NextRID IS NULL
			BREAK
		SELECT @AnchorID = AnchorID, @RTS = RTS FROM CUBE_ANCHOR_REPLICATION WHERE RID = @NextRID
		SELECT 301 AS RecordType, a.AnchorKey, COALESCE(c.ContentLength, 0) AS ContentLength, @RTS AS RTS
			FROM CUBE_ANCHOR a LEFT JOIN CUBE_CONTENT c ON c.ContentKey = a.AnchorKey
			WHERE a.AnchorID = @AnchorID
		SET @AttachmentID = 0
		WHILE 1 = 1
		BEGIN
			SET @Next = NULL
			SELECT @Next = MIN(AttachmentID) FROM CUBE_ATTACHMENT WHERE AnchorID = @AnchorID AND AttachmentID > @AttachmentID
			IF @Next IS NULL
				BREAK
			SET @AttachmentID = @Next
			SELECT 302 AS RecordType, n.AnchorKey, c.ContentKey, a.ContentType, a.ContentIndex, a.InsertTime, a.UpdateTime, a.DeleteTime, c.Content
				FROM CUBE_ATTACHMENT a
					JOIN CUBE_ANCHOR n ON n.AnchorID = a.AnchorID
					JOIN CUBE_CONTENT c ON c.ContentID = a.ContentID
				WHERE a.AttachmentID = @AttachmentID
			SELECT 306 AS RecordType, u.UserName, x.Privilege, x.CreatedTime
				FROM CUBE_ATTACHMENT_ACCESS x JOIN CUBE_USER u ON u.UserID = x.UserID
				WHERE x.AttachmentID = @AttachmentID
				ORDER BY x.AccessID
			SELECT 304 AS RecordType, s.AttachTime, s.SignatureTime, k.AlgorithmOID, s.SignatureMethod, s.SignatureData, k.KeyIdentifier,
					k.PublicKeyInfo, k.KeyBitSize, ce.CertificateType, c.ContentKey AS CertificateContentKey
				FROM CUBE_SIGNATURE s
					JOIN CUBE_CERTIFICATE ce ON ce.CertificateID = s.CertificateID
					JOIN CUBE_PUBLIC_KEY k ON k.PublicKeyID = ce.PublicKeyID
					JOIN CUBE_CONTENT c ON c.ContentID = ce.ContentID
				WHERE s.AttachmentID = @AttachmentID
		END
		SET @PolicyID = 0
		WHILE 1 = 1
		BEGIN
			SET @Next = NULL
			SELECT @Next = MIN(PolicyID) FROM CUBE_RETENTION WHERE AnchorID = @AnchorID AND PolicyID > @PolicyID
			IF @Next IS NULL
				BREAK
			SET @PolicyID = @Next
			EXECUTE @R = CUBE_P_RR_Policy @PolicyID
		END
		EXECUTE @R = CUBE_P_RR_Retentions @AnchorID, NULL
		IF @LastRTS IS NULL OR @LastRTS < @RTS
			SET @LastRTS = @RTS
		SET @RID = @NextRID
		SET @LastRID = @NextRID
		SET @Count = @Count + 1
		SET @Emitted = @Emitted + 1
	END
	SELECT 349 AS RecordType, @LastRID AS RID, @LastRTS AS LastRTS, CASE WHEN @Emitted = 0 THEN 1 ELSE 0 END AS IsEffective
	RETURN 0
END
