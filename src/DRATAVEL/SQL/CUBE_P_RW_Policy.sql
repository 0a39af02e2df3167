CREATE PROCEDURE CUBE_P_RW_Policy
	@PolicyKey VARBINARY(32) = NULL,
	@PolicyOwner VARCHAR(256) = NULL,
	@StorageGroup VARCHAR(256) = NULL,
	@CreatedTime DATETIME = NULL,
	@LastCollected DATETIME = NULL,
	@BSUsed BIGINT = NULL,
	@BSPurchased BIGINT = NULL
AS
BEGIN
	-- Writes a replicated retention policy.
	IF EXISTS (SELECT * FROM CUBE_POLICY WHERE PolicyKey = @PolicyKey)
		UPDATE CUBE_POLICY SET LastCollected = @LastCollected, BSUsed = COALESCE(@BSUsed, BSUsed), BSPurchased = COALESCE(@BSPurchased, BSPurchased)
			WHERE PolicyKey = @PolicyKey
	ELSE
		INSERT INTO CUBE_POLICY (PolicyKey, PolicyOwner, StorageGroup, Disposition, BSUsed, BSPurchased, CreatedTime, ModifiedTime, LastCollected)
			VALUES (@PolicyKey, @PolicyOwner, COALESCE(@StorageGroup, ''), 1, COALESCE(@BSUsed, 0), COALESCE(@BSPurchased, 0), @CreatedTime, @CreatedTime, @LastCollected)
	RETURN 0
END
