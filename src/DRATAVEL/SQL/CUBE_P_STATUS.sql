CREATE PROCEDURE CUBE_P_STATUS
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@SessionIdentifier VARCHAR(64) = NULL
AS
BEGIN
	-- The storage status (always one), the repository and its owner certificate when set, the
	-- nodes, and the caller's session with its access and quota.
	DECLARE @StorageKey VARBINARY(32), @StorageName VARCHAR(256), @SchemaVersion VARCHAR(32), @Location VARCHAR(512),
		@OwnerCertificateID INT, @ModifiedTime DATETIME, @LastModified DATETIME, @ReplicationSequence INT,
		@UserID INT, @SessionUserName VARCHAR(256), @GeneralAccess INT, @ActiveQuota BIGINT
	SELECT @StorageKey = StorageKey, @StorageName = StorageName, @SchemaVersion = SchemaVersion, @Location = RepositoryLocation,
			@OwnerCertificateID = OwnerCertificateID, @ModifiedTime = ModifiedTime
		FROM CUBE_CONFIGURATION WHERE ConfigurationID = (SELECT MIN(ConfigurationID) FROM CUBE_CONFIGURATION)
	SELECT @ReplicationSequence = MAX(RID), @LastModified = MAX(RTS) FROM CUBE_ANCHOR_REPLICATION
	SELECT 106 AS RecordType, @StorageKey AS StorageKey, @StorageName AS StorageName, COALESCE(@SchemaVersion, '1.0.5211.5') AS SchemaVersion,
		COALESCE(@LastModified, @ModifiedTime) AS LastModified, COALESCE(@ReplicationSequence, 0) AS ReplicationSequence
	IF NOT @OwnerCertificateID IS NULL OR NOT @Location IS NULL
		SELECT 104 AS RecordType, @Location AS Location, u.UserName AS Owner
			FROM CUBE_CONFIGURATION f
				LEFT JOIN CUBE_CERTIFICATE ce ON ce.CertificateID = f.OwnerCertificateID
				LEFT JOIN CUBE_USER u ON u.UserID = ce.UserID
			WHERE f.ConfigurationID = (SELECT MIN(ConfigurationID) FROM CUBE_CONFIGURATION)
	IF NOT @OwnerCertificateID IS NULL
		SELECT 111 AS RecordType, 'RepositoryOwner' AS Purpose, c.Content AS Certificate
			FROM CUBE_CERTIFICATE ce JOIN CUBE_CONTENT c ON c.ContentID = ce.ContentID
			WHERE ce.CertificateID = @OwnerCertificateID
	-- The nodes opened in this store; a consensus node answers with its own (by LNA).
	SELECT 105 AS RecordType, NetworkName, KeyIdentifier, LNA FROM CUBE_NODE
	SELECT @UserID = s.UserID, @SessionUserName = u.UserName
		FROM CUBE_SESSION s JOIN CUBE_USER u ON u.UserID = s.UserID
		WHERE s.SessionIdentifier = @SessionIdentifier
	IF @UserID IS NULL
		RETURN 0
	-- General access (access privilege): 9 owner with all permissions (65535), 2 write with
	-- content write (2), 1 read with content read (1), else 0.
	IF EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = 65535)
		SET @GeneralAccess = 9
	ELSE IF EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = 2)
		SET @GeneralAccess = 2
	ELSE IF EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = 1)
		SET @GeneralAccess = 1
	ELSE
		SET @GeneralAccess = 0
	-- The active quota: the bytes of the contents that the user's policies retain.
	SELECT @ActiveQuota = SUM(c.ContentLength)
		FROM CUBE_RETENTION r
			JOIN CUBE_POLICY p ON p.PolicyID = r.PolicyID
			JOIN CUBE_CONTENT c ON c.ContentID = r.ContentID
		WHERE p.PolicyOwner = @SessionUserName AND r.EndTime IS NULL
	SELECT 107 AS RecordType, UserName, @SessionIdentifier AS SessionIdentifier, @GeneralAccess AS GeneralAccess, AssertedQuota,
			COALESCE(@ActiveQuota, 0) AS ActiveQuota, BSUsed, BSPurchased
		FROM CUBE_USER WHERE UserID = @UserID
	RETURN 0
END
