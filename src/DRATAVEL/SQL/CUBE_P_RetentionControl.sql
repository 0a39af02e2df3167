CREATE PROCEDURE CUBE_P_RetentionControl
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@ItemKey VARBINARY(32) = NULL,
	@PolicyKey VARBINARY(32) = NULL,
	@PolicyOwner VARCHAR(256) = NULL,
	@StorageGroup VARCHAR(256) = NULL,
	@ItemKind INT = NULL,
	@AnchorKey VARBINARY(32) = NULL
AS
BEGIN
	-- Retentions of a content (item kind 0) or an attachment (item kind 1) under a policy.
	-- Inquiry: the active retentions under the policy of owner and storage group; Retain and
	-- Unretain (or Delete) change one and select its status (retention dispositions: 1 active,
	-- 3 inserted, 5 existing, 6 not found, 7 deleted); StreamListing: the items a policy retains.
	DECLARE @PolicyID INT, @ContentID INT, @AnchorID INT, @RetentionID INT, @UserID INT, @StartTime DATETIME, @Disposition INT, @RID INT, @JobID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	SET @PolicyOwner = COALESCE(@PolicyOwner, @UserName)
	SET @StorageGroup = COALESCE(@StorageGroup, '')
	IF @Action = 'Inquiry'
	BEGIN
		SELECT 102 AS RecordType, p.PolicyOwner, p.StorageGroup, p.Disposition, 1 AS RetentionDisposition, r.StartTime
			FROM CUBE_RETENTION r JOIN CUBE_POLICY p ON p.PolicyID = r.PolicyID
			WHERE r.ItemKey = @ItemKey AND r.EndTime IS NULL AND p.PolicyOwner = @PolicyOwner AND p.StorageGroup = @StorageGroup
		RETURN 0
	END
	IF @Action = 'StreamListing'
	BEGIN
		SELECT r.ItemKey, r.ItemKind, c.ContentLength
			FROM CUBE_RETENTION r
				JOIN CUBE_POLICY p ON p.PolicyID = r.PolicyID
				LEFT JOIN CUBE_CONTENT c ON c.ContentID = r.ContentID
			WHERE p.PolicyKey = @PolicyKey AND r.EndTime IS NULL
			ORDER BY r.RetentionID
		RETURN 0
	END
	IF @Action = 'Retain'
	BEGIN
		IF @ItemKind = 1
			SELECT @ContentID = ContentID, @AnchorID = AnchorID FROM CUBE_ATTACHMENT WHERE AttachmentKey = @ItemKey
		ELSE
			SELECT @ContentID = ContentID FROM CUBE_CONTENT WHERE ContentKey = @ItemKey
		IF @ContentID IS NULL
		BEGIN
			SELECT 900 AS RecordType, 'E5211-10: retained item was not found.' AS ErrorMessage, 1 AS StatusCode
			RETURN 1
		END
		EXECUTE @PolicyID = CUBE_P_PolicyRegister @PolicyKey, @PolicyOwner, @StorageGroup, @Timestamp
		SELECT @RetentionID = RetentionID, @StartTime = StartTime FROM CUBE_RETENTION WHERE PolicyID = @PolicyID AND ItemKey = @ItemKey AND EndTime IS NULL
		IF @RetentionID IS NULL
		BEGIN
			EXECUTE @UserID = CUBE_P_UserEstablish @UserName, @Timestamp
			INSERT INTO CUBE_RETENTION (PolicyID, ItemKind, ItemKey, ContentID, AnchorID, UserID, StartTime)
				VALUES (@PolicyID, COALESCE(@ItemKind, 0), @ItemKey, @ContentID, @AnchorID, @UserID, @Timestamp)
			SET @RetentionID = @@IDENTITY
			SET @StartTime = @Timestamp
			SET @Disposition = 3
		END
		ELSE
			SET @Disposition = 5
	END
	ELSE IF @Action = 'Unretain' OR @Action = 'Delete'
	BEGIN
		SELECT @PolicyID = PolicyID FROM CUBE_POLICY WHERE PolicyKey = @PolicyKey
		SELECT @RetentionID = RetentionID, @StartTime = StartTime, @AnchorID = AnchorID FROM CUBE_RETENTION WHERE PolicyID = @PolicyID AND ItemKey = @ItemKey AND EndTime IS NULL
		IF @RetentionID IS NULL
		BEGIN
			SELECT 102 AS RecordType, @PolicyOwner AS PolicyOwner, @StorageGroup AS StorageGroup, 1 AS PolicyDisposition, 6 AS RetentionDisposition, @Timestamp AS StartTime
			RETURN 0
		END
		EXECUTE @UserID = CUBE_P_UserEstablish @UserName, @Timestamp
		UPDATE CUBE_RETENTION SET EndTime = @Timestamp WHERE RetentionID = @RetentionID
		-- The policy's collect releases what no retention holds any more.
		EXECUTE @JobID = CUBE_P_JobSchedule @Timestamp, 'PolicyCollect', @PolicyID, NULL
		SET @Disposition = 7
	END
	ELSE
	BEGIN
		SELECT 900 AS RecordType, 'E5211-11: retention action ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	IF @Disposition <> 5
	BEGIN
		INSERT INTO CUBE_RETENTION_JOURNAL (RetentionID, UserID, Action, EventTime) VALUES (@RetentionID, @UserID, @Action, @Timestamp)
		EXECUTE @RID = CUBE_P_PolicySetModified @PolicyID, @Timestamp
		IF NOT @AnchorID IS NULL
			EXECUTE @RID = CUBE_P_AnchorSetModified @AnchorID, @Timestamp
	END
	SELECT 102 AS RecordType, PolicyOwner, StorageGroup, Disposition, @Disposition AS RetentionDisposition, @StartTime AS StartTime
		FROM CUBE_POLICY WHERE PolicyID = @PolicyID
	RETURN 0
END
