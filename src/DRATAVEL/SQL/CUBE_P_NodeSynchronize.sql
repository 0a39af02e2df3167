CREATE PROCEDURE CUBE_P_NodeSynchronize
	@ActiveMember VARCHAR(512) = NULL,
	@RequestingMember VARCHAR(512) = NULL,
	@LastMasterListTimestamp DATETIME = NULL
AS
BEGIN
	-- The consensus keys the requesting member lost since the given time (records 4): those
	-- whose master list captured since then no longer names the member, where an earlier one did.
	SELECT 4 AS RecordType, m.ConsensusKey, m.CaptureTimestamp
		FROM CUBE_MASTER m
		WHERE m.CaptureTimestamp > COALESCE(@LastMasterListTimestamp, '2000-01-01')
			AND NOT ';' + m.SAddressList + ';' LIKE '%;' + @RequestingMember + ';%'
			AND EXISTS (SELECT * FROM CUBE_MASTER e WHERE e.ConsensusKey = m.ConsensusKey AND e.Sequence < m.Sequence
				AND ';' + e.SAddressList + ';' LIKE '%;' + @RequestingMember + ';%')
		ORDER BY m.CaptureTimestamp
	RETURN 0
END
