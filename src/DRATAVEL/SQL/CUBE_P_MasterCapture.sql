CREATE PROCEDURE CUBE_P_MasterCapture
	@ActiveMember VARBINARY(512) = NULL,
	@CaptureTimestamp DATETIME = NULL,
	@ActiveDisposition INT = NULL,
	@ConsensusKey VARBINARY(32) = NULL,
	@DigestedText VARCHAR(128) = NULL,
	@Sequence BIGINT = NULL,
	@MasterTimestamp DATETIME = NULL,
	@ContentDigest VARBINARY(32) = NULL,
	@ContentEncoded VARBINARY(MAX) = NULL,
	@NumberOfAttachments INT = NULL,
	@RoutingVersion BIGINT = NULL,
	@NumberOfKeys BIGINT = NULL,
	@SAddressList VARCHAR(MAX) = NULL
AS
BEGIN
	-- Captures a master list of a consensus key for the active member (its position in the list
	-- is its disposition) with the member's routing, and selects the master list's ID (master
	-- capture record 6).
	DECLARE @NodeID INT, @MasterID INT
	SET @CaptureTimestamp = COALESCE(@CaptureTimestamp, GETUTCDATE())
	IF @ActiveMember IS NULL OR @ConsensusKey IS NULL OR @ContentDigest IS NULL OR @ContentEncoded IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-29: master list member, key and content are required.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	EXECUTE @NodeID = CUBE_P_NetworkNodeRegister NULL, @ActiveMember, NULL, NULL, NULL, @CaptureTimestamp
	EXECUTE @MasterID = CUBE_P_MasterRegister @ConsensusKey, @DigestedText, @Sequence, @MasterTimestamp, @ContentDigest, @ContentEncoded,
		@NumberOfAttachments, @SAddressList, @CaptureTimestamp
	IF EXISTS (SELECT * FROM CUBE_MASTER_ACTIVE WHERE NodeID = @NodeID AND ConsensusKey = @ConsensusKey)
		UPDATE CUBE_MASTER_ACTIVE SET MasterID = @MasterID, ActiveDisposition = COALESCE(@ActiveDisposition, 0), CaptureTimestamp = @CaptureTimestamp
			WHERE NodeID = @NodeID AND ConsensusKey = @ConsensusKey
	ELSE
		INSERT INTO CUBE_MASTER_ACTIVE (NodeID, ConsensusKey, MasterID, ActiveDisposition, CaptureTimestamp)
			VALUES (@NodeID, @ConsensusKey, @MasterID, COALESCE(@ActiveDisposition, 0), @CaptureTimestamp)
	IF EXISTS (SELECT * FROM CUBE_NODE_ROUTING WHERE NodeID = @NodeID)
		UPDATE CUBE_NODE_ROUTING SET RoutingVersion = COALESCE(@RoutingVersion, RoutingVersion), NumberOfKeys = COALESCE(@NumberOfKeys, NumberOfKeys), ModifiedTime = @CaptureTimestamp
			WHERE NodeID = @NodeID
	ELSE
		INSERT INTO CUBE_NODE_ROUTING (NodeID, RoutingVersion, NumberOfKeys, ModifiedTime)
			VALUES (@NodeID, COALESCE(@RoutingVersion, 0), COALESCE(@NumberOfKeys, 0), @CaptureTimestamp)
	SELECT 6 AS RecordType, @MasterID AS MasterID
	RETURN 0
END
