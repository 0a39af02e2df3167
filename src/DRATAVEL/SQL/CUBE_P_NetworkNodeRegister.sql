CREATE PROCEDURE CUBE_P_NetworkNodeRegister
	@ContingentID INT = NULL,
	@LNA VARBINARY(512) = NULL,
	@NetworkName VARCHAR(256) = NULL,
	@KeyIdentifier VARCHAR(128) = NULL,
	@PublicKeyEncoded VARBINARY(MAX) = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- Returns the ID of the network node of this address, adding it when it is new; what is
	-- given of its name, key and contingent is kept.
	DECLARE @NodeID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF 0 = @ContingentID
		SET @ContingentID = NULL
	SELECT @NodeID = NodeID FROM CUBE_NODE WHERE LNA = @LNA
	IF @NodeID IS NULL
	BEGIN
		INSERT INTO CUBE_NODE (ContingentID, LNA, NetworkName, KeyIdentifier, PublicKeyEncoded, CreatedTime, OpenTime)
			VALUES (@ContingentID, @LNA, @NetworkName, @KeyIdentifier, @PublicKeyEncoded, @Timestamp, @Timestamp)
		SET @NodeID = @@IDENTITY
	END
	ELSE
		UPDATE CUBE_NODE SET ContingentID = COALESCE(@ContingentID, ContingentID), NetworkName = COALESCE(@NetworkName, NetworkName),
				KeyIdentifier = COALESCE(@KeyIdentifier, KeyIdentifier), PublicKeyEncoded = COALESCE(@PublicKeyEncoded, PublicKeyEncoded)
			WHERE NodeID = @NodeID
	RETURN @NodeID
END
