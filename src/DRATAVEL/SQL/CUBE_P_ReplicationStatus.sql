CREATE PROCEDURE CUBE_P_ReplicationStatus
	@EntityKind VARCHAR(32) = NULL,
	@EntityKey VARBINARY(32) = NULL
AS
BEGIN
	-- The time of the last change that replication reads (record 361): of the catalog, or of one
	-- anchor.
	DECLARE @LastModified DATETIME, @PolicyModified DATETIME, @StorageKey VARBINARY(32)
	IF @EntityKind = 'anchor'
	BEGIN
		SELECT 361 AS RecordType, a.AnchorKey AS ConsensusKey, MAX(j.RTS) AS LastModified
			FROM CUBE_ANCHOR a JOIN CUBE_ANCHOR_REPLICATION j ON j.AnchorID = a.AnchorID
			WHERE a.AnchorKey = @EntityKey
			GROUP BY a.AnchorKey
		RETURN 0
	END
	SELECT @StorageKey = StorageKey FROM CUBE_CONFIGURATION WHERE ConfigurationID = (SELECT MIN(ConfigurationID) FROM CUBE_CONFIGURATION)
	SELECT @LastModified = MAX(RTS) FROM CUBE_ANCHOR_REPLICATION
	SELECT @PolicyModified = MAX(RTS) FROM CUBE_POLICY_REPLICATION
	IF @LastModified IS NULL OR @LastModified < @PolicyModified
		SET @LastModified = @PolicyModified
	SELECT 361 AS RecordType, @StorageKey AS ConsensusKey, @LastModified AS LastModified
	RETURN 0
END
