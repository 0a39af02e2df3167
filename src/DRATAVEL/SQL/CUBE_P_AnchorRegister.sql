CREATE PROCEDURE CUBE_P_AnchorRegister
	@AnchorKey VARBINARY(32) = NULL,
	@AnchorKey20 VARCHAR(20) = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- Returns the ID of the anchor of this key, adding it when it is new.
	DECLARE @AnchorID INT, @RID INT
	SELECT @AnchorID = AnchorID FROM CUBE_ANCHOR WHERE AnchorKey = @AnchorKey
	IF @AnchorID IS NULL
	BEGIN
		SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
		INSERT INTO CUBE_ANCHOR (AnchorKey, AnchorKey20, CreatedTime, ModifiedTime)
			VALUES (@AnchorKey, @AnchorKey20, @Timestamp, @Timestamp)
		SET @AnchorID = @@IDENTITY
		EXECUTE @RID = CUBE_P_AnchorSetModified @AnchorID, @Timestamp
	END
	RETURN @AnchorID
END
