CREATE PROCEDURE CUBE_P_MasterLoose
	@ActiveMember VARBINARY(512) = NULL,
	@ConsensusKey VARBINARY(32) = NULL,
	@CaptureTS DATETIME = NULL
AS
BEGIN
	-- The member is no longer active for the consensus key.
	DECLARE @NodeID INT
	SELECT @NodeID = NodeID FROM CUBE_NODE WHERE LNA = @ActiveMember
	DELETE FROM CUBE_MASTER_ACTIVE WHERE NodeID = @NodeID AND ConsensusKey = @ConsensusKey
	RETURN 0
END
