CREATE PROCEDURE CUBE_P_RR_Retentions
	@AnchorID INT = NULL,
	@PolicyID INT = NULL
AS
BEGIN
	-- The replication records of retentions (record 303): those of the attachments of an anchor,
	-- or the content retentions of a policy.
	IF NOT @AnchorID IS NULL
		SELECT 303 AS RecordType, r.StartTime, r.EndTime, p.PolicyKey, r.ItemKey, r.ItemKind
			FROM CUBE_RETENTION r JOIN CUBE_POLICY p ON p.PolicyID = r.PolicyID
			WHERE r.AnchorID = @AnchorID
			ORDER BY r.RetentionID
	ELSE
		SELECT 303 AS RecordType, r.StartTime, r.EndTime, p.PolicyKey, r.ItemKey, r.ItemKind
			FROM CUBE_RETENTION r JOIN CUBE_POLICY p ON p.PolicyID = r.PolicyID
			WHERE r.PolicyID = @PolicyID AND r.ItemKind = 0
			ORDER BY r.RetentionID
	RETURN 0
END
