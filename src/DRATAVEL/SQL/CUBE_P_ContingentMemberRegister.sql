CREATE PROCEDURE CUBE_P_ContingentMemberRegister
	@ActiveMember VARBINARY(512) = NULL,
	@Timestamp DATETIME = NULL,
	@AffectedMember VARBINARY(512) = NULL,
	@NodeState INT = NULL,
	@RoutingVersion BIGINT = NULL,
	@NumberOfKeys BIGINT = NULL,
	@KeyIdentifier VARCHAR(128) = NULL,
	@PublicKeyInfo VARBINARY(MAX) = NULL,
	@AlgorithmOID VARCHAR(64) = NULL,
	@KeyBitSize INT = NULL,
	@NetworkName VARCHAR(256) = NULL
AS
BEGIN
	-- Keeps what the active member knows of another member of its contingent.
	DECLARE @NodeID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF @ActiveMember IS NULL OR @AffectedMember IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-31: contingent member addresses are required.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	EXECUTE @NodeID = CUBE_P_NetworkNodeRegister NULL, @ActiveMember, NULL, NULL, NULL, @Timestamp
	IF EXISTS (SELECT * FROM CUBE_CONTINGENT_MEMBER WHERE NodeID = @NodeID AND LNA = @AffectedMember)
		UPDATE CUBE_CONTINGENT_MEMBER SET NodeState = COALESCE(@NodeState, 0), RoutingVersion = @RoutingVersion, NumberOfKeys = @NumberOfKeys,
				KeyIdentifier = COALESCE(@KeyIdentifier, KeyIdentifier), PublicKeyInfo = COALESCE(@PublicKeyInfo, PublicKeyInfo),
				AlgorithmOID = COALESCE(@AlgorithmOID, AlgorithmOID), KeyBitSize = COALESCE(@KeyBitSize, KeyBitSize),
				NetworkName = COALESCE(@NetworkName, NetworkName), ModifiedTime = @Timestamp
			WHERE NodeID = @NodeID AND LNA = @AffectedMember
	ELSE
		INSERT INTO CUBE_CONTINGENT_MEMBER (NodeID, LNA, NodeState, RoutingVersion, NumberOfKeys, KeyIdentifier, PublicKeyInfo, AlgorithmOID, KeyBitSize, NetworkName, ModifiedTime)
			VALUES (@NodeID, @AffectedMember, COALESCE(@NodeState, 0), @RoutingVersion, @NumberOfKeys, @KeyIdentifier, @PublicKeyInfo, @AlgorithmOID, @KeyBitSize, @NetworkName, @Timestamp)
	RETURN 0
END
