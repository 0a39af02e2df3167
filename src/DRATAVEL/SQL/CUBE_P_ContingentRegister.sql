CREATE PROCEDURE CUBE_P_ContingentRegister
	@ContingentName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- Returns the ID of the contingent of this name, adding it when it is new; no name, no
	-- contingent (0).
	DECLARE @ContingentID INT
	IF @ContingentName IS NULL
		RETURN 0
	SELECT @ContingentID = ContingentID FROM CUBE_CONTINGENT WHERE ContingentName = @ContingentName
	IF @ContingentID IS NULL
	BEGIN
		INSERT INTO CUBE_CONTINGENT (ContingentName, CreatedTime) VALUES (@ContingentName, COALESCE(@Timestamp, GETUTCDATE()))
		SET @ContingentID = @@IDENTITY
	END
	RETURN @ContingentID
END
