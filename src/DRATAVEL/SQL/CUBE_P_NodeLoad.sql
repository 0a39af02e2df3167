CREATE PROCEDURE CUBE_P_NodeLoad
	@LNA VARBINARY(512) = NULL
AS
BEGIN
	-- What a consensus node holds: the consensus keys it is active for with their master lists
	-- (record 1), the capture time of its last master list (2), its routing (9) and the members of
	-- its contingent it knows (10).
	DECLARE @NodeID INT, @LastCapture DATETIME
	SELECT @NodeID = NodeID FROM CUBE_NODE WHERE LNA = @LNA
	IF @NodeID IS NULL
		RETURN 0
	SELECT 1 AS RecordType, a.ConsensusKey, m.Sequence, m.MasterTimestamp, a.ActiveDisposition
		FROM CUBE_MASTER_ACTIVE a JOIN CUBE_MASTER m ON m.MasterID = a.MasterID
		WHERE a.NodeID = @NodeID
		ORDER BY a.ActiveID
	SELECT @LastCapture = MAX(CaptureTimestamp) FROM CUBE_MASTER_ACTIVE WHERE NodeID = @NodeID
	IF NOT @LastCapture IS NULL
		SELECT 2 AS RecordType, @LastCapture AS RemoteCaptureTS
	SELECT 9 AS RecordType, RoutingVersion, NumberOfKeys FROM CUBE_NODE_ROUTING WHERE NodeID = @NodeID
	SELECT 10 AS RecordType, LNA, NodeState, ModifiedTime, RoutingVersion, NumberOfKeys, PublicKeyInfo, NetworkName, AlgorithmOID, KeyBitSize
		FROM CUBE_CONTINGENT_MEMBER WHERE NodeID = @NodeID
		ORDER BY MemberID
	RETURN 0
END
