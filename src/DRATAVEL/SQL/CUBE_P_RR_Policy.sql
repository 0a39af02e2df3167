CREATE PROCEDURE CUBE_P_RR_Policy
	@PolicyID INT = NULL
AS
BEGIN
	-- The replication record of a retention policy (record 305).
	SELECT 305 AS RecordType, PolicyKey, PolicyOwner, StorageGroup, CreatedTime, LastCollected, BSUsed, BSPurchased
		FROM CUBE_POLICY WHERE PolicyID = @PolicyID
	RETURN 0
END
