/* DORLERIA_P_RepositoryRegister: the ID of a repository location, registered on first use
   (returned). */
CREATE PROCEDURE DORLERIA_P_RepositoryRegister
	@RepositoryURI VARCHAR(1024),
	@Timestamp DATETIME2 = NULL
AS
BEGIN
	DECLARE @RepositoryID INT

	SELECT @RepositoryID = RepositoryID FROM DORLERIA_REPOSITORY WHERE RepositoryURI = @RepositoryURI
	IF @RepositoryID IS NULL
	BEGIN
		INSERT INTO DORLERIA_REPOSITORY (RepositoryURI, RegistrationTime) VALUES (@RepositoryURI, COALESCE(@Timestamp, GETUTCDATE()))
		SET @RepositoryID = @@IDENTITY
	END
	RETURN @RepositoryID
END
