/* DORLERIA_P_CollectionDelete: removes a collection with its change sets, changes, streams and
   replications from the database (the contents, locators and users stay, shared by others). */
CREATE PROCEDURE DORLERIA_P_CollectionDelete
	@CollectionURI VARCHAR(1024)
AS
BEGIN
	DECLARE @CollectionID INT

	SELECT @CollectionID = CollectionID FROM DORLERIA_COLLECTION WHERE CollectionURI = @CollectionURI
	IF @CollectionID IS NULL
	BEGIN
		RAISERROR('E4275-21: DORLERIA collection was not found.', 16, 1)
		RETURN 1
	END

	DELETE FROM DORLERIA_CHANGE WHERE NameID IN (SELECT NameID FROM DORLERIA_NAME WHERE CollectionID = @CollectionID)
	DELETE FROM DORLERIA_NAME WHERE CollectionID = @CollectionID
	DELETE FROM DORLERIA_STREAM_REPOSITORY WHERE CollectionID = @CollectionID
	DELETE FROM DORLERIA_CHANGE_SET WHERE CollectionID = @CollectionID
	DELETE FROM DORLERIA_REPLICATION WHERE CollectionID = @CollectionID
	DELETE FROM DORLERIA_COLLECTION WHERE CollectionID = @CollectionID
	SELECT 1, @CollectionID, 1
END
