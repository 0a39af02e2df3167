CREATE PROCEDURE CUBE_P_GroupMemberRegister
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@GroupURI VARCHAR(256) = NULL,
	@Evidence VARBINARY(MAX) = NULL,
	@MemberName VARCHAR(256) = NULL,
	@RoleName VARCHAR(64) = NULL,
	@SignerName VARCHAR(256) = NULL,
	@NotBefore DATETIME = NULL,
	@NotAfter DATETIME = NULL
AS
BEGIN
	-- Registers a member of a group, with the evidence of its signer and its validity.
	DECLARE @GroupID INT, @UserID INT, @Disposition INT
	IF @GroupURI IS NULL OR @MemberName IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-20: group and member name are required.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	EXECUTE @GroupID = CUBE_P_GroupRegister @GroupURI, @Timestamp
	EXECUTE @UserID = CUBE_P_UserEstablish @MemberName, @Timestamp
	EXECUTE @Disposition = CUBE_P_GroupMemberAdd @GroupID, @UserID, @RoleName, @SignerName, @Evidence, @NotBefore, @NotAfter, @Timestamp
	SELECT 121 AS RecordType, @MemberName AS MemberName, @GroupURI AS GroupURI
	RETURN 0
END
