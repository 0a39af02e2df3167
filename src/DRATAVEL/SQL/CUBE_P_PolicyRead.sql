CREATE PROCEDURE CUBE_P_PolicyRead
	@UserName VARCHAR(256) = NULL
AS
BEGIN
	-- The retention policies of a user (records 108) with what they retain now.
	SELECT 108 AS RecordType, p.PolicyOwner, p.StorageGroup, p.Disposition, p.BSUsed, p.BSPurchased,
			COALESCE((SELECT SUM(c.ContentLength) FROM CUBE_RETENTION r JOIN CUBE_CONTENT c ON c.ContentID = r.ContentID
				WHERE r.PolicyID = p.PolicyID AND r.EndTime IS NULL), 0) AS BytesActive,
			u.AssertedQuota AS BytesAsserted, p.LastCollected, p.PolicyKey,
			(SELECT COUNT(*) FROM CUBE_RETENTION r WHERE r.PolicyID = p.PolicyID AND r.EndTime IS NULL AND r.ItemKind = 0) AS NumberOfContents,
			(SELECT COUNT(*) FROM CUBE_RETENTION r WHERE r.PolicyID = p.PolicyID AND r.EndTime IS NULL AND r.ItemKind = 1) AS NumberOfAttachments,
			p.Origin
		FROM CUBE_POLICY p LEFT JOIN CUBE_USER u ON u.UserName = p.PolicyOwner
		WHERE p.PolicyOwner = @UserName
		ORDER BY p.StorageGroup
	RETURN 0
END
