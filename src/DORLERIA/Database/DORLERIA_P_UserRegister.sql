/* DORLERIA_P_UserRegister: the ID of a user name, registered on first use (returned). */
CREATE PROCEDURE DORLERIA_P_UserRegister
	@UserName VARCHAR(256),
	@Timestamp DATETIME2 = NULL
AS
BEGIN
	DECLARE @UserID INT

	SELECT @UserID = UserID FROM DORLERIA_USER WHERE UserName = @UserName
	IF @UserID IS NULL
	BEGIN
		INSERT INTO DORLERIA_USER (UserName, RegistrationTime) VALUES (@UserName, COALESCE(@Timestamp, GETUTCDATE()))
		SET @UserID = @@IDENTITY
	END
	RETURN @UserID
END
