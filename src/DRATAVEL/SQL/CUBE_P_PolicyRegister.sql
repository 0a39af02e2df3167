CREATE PROCEDURE CUBE_P_PolicyRegister
	@PolicyKey VARBINARY(32) = NULL,
	@PolicyOwner VARCHAR(256) = NULL,
	@StorageGroup VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- Returns the ID of the retention policy of this key, adding it (enabled) when it is new; the
	-- owner's default policy has the empty storage group.
	DECLARE @PolicyID INT
	SELECT @PolicyID = PolicyID FROM CUBE_POLICY WHERE PolicyKey = @PolicyKey
	IF @PolicyID IS NULL
	BEGIN
		SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
		INSERT INTO CUBE_POLICY (PolicyKey, PolicyOwner, StorageGroup, Disposition, BSUsed, BSPurchased, CreatedTime, ModifiedTime)
			VALUES (@PolicyKey, @PolicyOwner, COALESCE(@StorageGroup, ''), 1, 0, 0, @Timestamp, @Timestamp)
		SET @PolicyID = @@IDENTITY
	END
	RETURN @PolicyID
END
