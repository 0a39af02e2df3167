CREATE PROCEDURE CUBE_P_MasterRefresh
	@Affected VARCHAR(512) = NULL,
	@CallTimestamp DATETIME = NULL,
	@MaximumNumberOfResults INT = NULL
AS
BEGIN
	-- The consensus keys whose current master list names the member, least recently mastered
	-- first, at most the given number (refresh records 5).
	IF @MaximumNumberOfResults IS NULL OR @MaximumNumberOfResults <= 0
		SET @MaximumNumberOfResults = 1
	SELECT TOP (@MaximumNumberOfResults) 5 AS RecordType, m.ConsensusKey
		FROM CUBE_MASTER m
		WHERE ';' + m.SAddressList + ';' LIKE '%;' + @Affected + ';%'
			AND m.MasterTimestamp <= COALESCE(@CallTimestamp, GETUTCDATE())
			AND NOT EXISTS (SELECT * FROM CUBE_MASTER n WHERE n.ConsensusKey = m.ConsensusKey AND n.Sequence > m.Sequence)
		ORDER BY m.MasterTimestamp, m.MasterID
	RETURN 0
END
