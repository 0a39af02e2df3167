CREATE PROCEDURE CUBE_P_NodeOpen
	@Contingent VARCHAR(256) = NULL,
	@NetworkName VARCHAR(256) = NULL,
	@PublicKeyEncoded VARBINARY(MAX) = NULL,
	@KeyIdentifier VARCHAR(128) = NULL,
	@LNA VARBINARY(512) = NULL
AS
BEGIN
	-- Opens a consensus node: registers its contingent and itself, and selects its ID (network
	-- node record 8).
	DECLARE @Timestamp DATETIME, @ContingentID INT, @NodeID INT
	SET @Timestamp = GETUTCDATE()
	IF @LNA IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-28: node address required.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	EXECUTE @ContingentID = CUBE_P_ContingentRegister @Contingent, @Timestamp
	EXECUTE @NodeID = CUBE_P_NetworkNodeRegister @ContingentID, @LNA, @NetworkName, @KeyIdentifier, @PublicKeyEncoded, @Timestamp
	UPDATE CUBE_NODE SET OpenTime = @Timestamp WHERE NodeID = @NodeID
	SELECT 8 AS RecordType, @NodeID AS NodeID
	RETURN 0
END
