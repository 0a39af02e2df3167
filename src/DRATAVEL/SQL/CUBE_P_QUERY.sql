CREATE PROCEDURE CUBE_P_QUERY
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@AnchorKey VARBINARY(32) = NULL,
	@ContentType VARCHAR(256) = NULL,
	@After DATETIME = NULL,
	@Before DATETIME = NULL,
	@Direction INT = NULL,
	@Fetch INT = NULL
AS
BEGIN
	-- The attachments of an anchor that are neither detached nor expired, by update time: oldest
	-- first going forward (direction 1), newest first going backward; Fetch limits the count.
	DECLARE @AnchorID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF @Fetch IS NULL OR @Fetch <= 0
		SET @Fetch = 2147483647
	SELECT @AnchorID = AnchorID FROM CUBE_ANCHOR WHERE AnchorKey = @AnchorKey
	IF @AnchorID IS NULL
		RETURN 0
	IF @Direction = 1
		SELECT TOP (@Fetch) 101 AS RecordType, c.ContentKey, a.InsertTime, a.UpdateTime, a.ContentType, a.ContentIndex, c.Content, 0 AS Disposition,
				u.UserName AS SignerUserName, k.KeyIdentifier AS SignerKeyIdentifier, s.SignatureMethod, s.SignatureTime, s.SignatureData
			FROM CUBE_ATTACHMENT a
				JOIN CUBE_CONTENT c ON c.ContentID = a.ContentID
				LEFT JOIN CUBE_SIGNATURE s ON s.AttachmentID = a.AttachmentID
				LEFT JOIN CUBE_CERTIFICATE ce ON ce.CertificateID = s.CertificateID
				LEFT JOIN CUBE_USER u ON u.UserID = ce.UserID
				LEFT JOIN CUBE_PUBLIC_KEY k ON k.PublicKeyID = ce.PublicKeyID
			WHERE a.AnchorID = @AnchorID AND a.DeleteTime IS NULL AND (a.Expires IS NULL OR a.Expires > @Timestamp)
				AND (@ContentType IS NULL OR a.ContentType = @ContentType)
				AND (@After IS NULL OR a.UpdateTime > @After) AND (@Before IS NULL OR a.UpdateTime < @Before)
			ORDER BY a.UpdateTime, a.AttachmentID
	ELSE
		SELECT TOP (@Fetch) 101 AS RecordType, c.ContentKey, a.InsertTime, a.UpdateTime, a.ContentType, a.ContentIndex, c.Content, 0 AS Disposition,
				u.UserName AS SignerUserName, k.KeyIdentifier AS SignerKeyIdentifier, s.SignatureMethod, s.SignatureTime, s.SignatureData
			FROM CUBE_ATTACHMENT a
				JOIN CUBE_CONTENT c ON c.ContentID = a.ContentID
				LEFT JOIN CUBE_SIGNATURE s ON s.AttachmentID = a.AttachmentID
				LEFT JOIN CUBE_CERTIFICATE ce ON ce.CertificateID = s.CertificateID
				LEFT JOIN CUBE_USER u ON u.UserID = ce.UserID
				LEFT JOIN CUBE_PUBLIC_KEY k ON k.PublicKeyID = ce.PublicKeyID
			WHERE a.AnchorID = @AnchorID AND a.DeleteTime IS NULL AND (a.Expires IS NULL OR a.Expires > @Timestamp)
				AND (@ContentType IS NULL OR a.ContentType = @ContentType)
				AND (@After IS NULL OR a.UpdateTime > @After) AND (@Before IS NULL OR a.UpdateTime < @Before)
			ORDER BY a.UpdateTime DESC, a.AttachmentID DESC
	RETURN 0
END
