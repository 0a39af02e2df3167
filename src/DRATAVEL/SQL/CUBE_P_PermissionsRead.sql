CREATE PROCEDURE CUBE_P_PermissionsRead
	@UserName VARCHAR(256) = NULL,
	@Format INT = NULL
AS
BEGIN
	-- The permissions of a user (or group) and the groups it is a member of now: every name but
	-- anonymous is also a member of public (any signed-in user); in the access format (1) the
	-- permissions as access-control results.
	DECLARE @UserID INT, @Now DATETIME
	SET @Now = GETUTCDATE()
	SELECT @UserID = UserID FROM CUBE_USER WHERE UserName = @UserName
	IF @Format = 1
	BEGIN
		SELECT 120 AS RecordType, 1 AS Disposition, @UserName AS UserName, PermissionLevel AS Permission
			FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID ORDER BY PermissionLevel
		RETURN 0
	END
	SELECT 192 AS RecordType, PermissionLevel AS Permission
		FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID ORDER BY PermissionLevel
	SELECT 121 AS RecordType, @UserName AS MemberName, g.GroupURI
		FROM CUBE_USER_GROUP m JOIN CUBE_GROUP g ON g.GroupID = m.GroupID
		WHERE m.UserID = @UserID AND (m.NotBefore IS NULL OR m.NotBefore <= @Now) AND (m.NotAfter IS NULL OR @Now <= m.NotAfter)
		ORDER BY g.GroupURI
	IF @UserName <> 'anonymous' AND @UserName <> 'public'
		SELECT 121 AS RecordType, @UserName AS MemberName, 'public' AS GroupURI
	RETURN 0
END
