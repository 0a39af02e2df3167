CREATE PROCEDURE CUBE_P_RW_Retention
	@StartTime DATETIME = NULL,
	@EndTime DATETIME = NULL,
	@ItemKind INT = NULL,
	@PolicyKey VARBINARY(32) = NULL,
	@ItemKey VARBINARY(32) = NULL
AS
BEGIN
	-- Writes a replicated retention (its policy comes first); the policy's change is journaled
	-- under the retention's last time, unless the journal already holds that time or a later one.
	DECLARE @PolicyID INT, @RetentionID INT, @ContentID INT, @AnchorID INT, @RTS DATETIME, @LastRTS DATETIME, @RID INT
	SELECT @PolicyID = PolicyID FROM CUBE_POLICY WHERE PolicyKey = @PolicyKey
	IF @PolicyID IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-27: replicated retention without policy.' AS ErrorMessage, 1 AS StatusCode
		RETURN 1
	END
	IF @ItemKind = 1
		SELECT @ContentID = ContentID, @AnchorID = AnchorID FROM CUBE_ATTACHMENT WHERE AttachmentKey = @ItemKey
	ELSE
		SELECT @ContentID = ContentID FROM CUBE_CONTENT WHERE ContentKey = @ItemKey
	SELECT @RetentionID = RetentionID FROM CUBE_RETENTION WHERE PolicyID = @PolicyID AND ItemKey = @ItemKey AND StartTime = @StartTime
	IF @RetentionID IS NULL
		INSERT INTO CUBE_RETENTION (PolicyID, ItemKind, ItemKey, ContentID, AnchorID, StartTime, EndTime)
			VALUES (@PolicyID, COALESCE(@ItemKind, 0), @ItemKey, @ContentID, @AnchorID, @StartTime, @EndTime)
	ELSE
		UPDATE CUBE_RETENTION SET EndTime = @EndTime WHERE RetentionID = @RetentionID
	SET @RTS = COALESCE(@EndTime, @StartTime)
	SELECT @LastRTS = MAX(RTS) FROM CUBE_POLICY_REPLICATION WHERE PolicyID = @PolicyID
	IF @LastRTS IS NULL OR @LastRTS < @RTS
		EXECUTE @RID = CUBE_P_PolicySetModified @PolicyID, @RTS
	RETURN 0
END
