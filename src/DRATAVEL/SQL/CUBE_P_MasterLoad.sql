CREATE PROCEDURE CUBE_P_MasterLoad
	@ActiveMember VARCHAR(512) = NULL,
	@ConsensusKey VARBINARY(32) = NULL
AS
BEGIN
	-- The encoded master lists of a consensus key that name the member, in sequence (records 3).
	SELECT 3 AS RecordType, ContentEncoded
		FROM CUBE_MASTER
		WHERE ConsensusKey = @ConsensusKey AND (@ActiveMember IS NULL OR ';' + SAddressList + ';' LIKE '%;' + @ActiveMember + ';%')
		ORDER BY Sequence
	RETURN 0
END
