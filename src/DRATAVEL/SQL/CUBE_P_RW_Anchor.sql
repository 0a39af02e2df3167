CREATE PROCEDURE CUBE_P_RW_Anchor
	@AnchorKey VARBINARY(32) = NULL,
	@AnchorKey20 VARCHAR(20) = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- Writes a replicated anchor; its change is journaled under the replicated time, unless the
	-- journal already holds that time or a later one.
	DECLARE @AnchorID INT, @LastRTS DATETIME, @RID INT
	SELECT @AnchorID = AnchorID FROM CUBE_ANCHOR WHERE AnchorKey = @AnchorKey
	IF @AnchorID IS NULL
	BEGIN
		EXECUTE @AnchorID = CUBE_P_AnchorRegister @AnchorKey, @AnchorKey20, @Timestamp
		RETURN 0
	END
	SELECT @LastRTS = MAX(RTS) FROM CUBE_ANCHOR_REPLICATION WHERE AnchorID = @AnchorID
	IF @LastRTS IS NULL OR @LastRTS < @Timestamp
		EXECUTE @RID = CUBE_P_AnchorSetModified @AnchorID, @Timestamp
	RETURN 0
END
