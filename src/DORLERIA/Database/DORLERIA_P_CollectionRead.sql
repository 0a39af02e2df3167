/* DORLERIA_P_CollectionRead: the present state of the items of a collection below a path
   (ItemPathPrefix; '' for the whole collection) whose depth lies from MinDepth to MaxDepth, each
   container before its items, leaving out the items of a container that was deleted or created
   anew; the item paths lose their first TrimLength characters and the separator after them.
   One row per repository that holds the content of a file: NameID, ItemPath, Kind,
   IncarnationTime, ChangeTime, ContentKey, RepositoryURI, StreamLocator, Author, FileSize,
   ContainerTime, RTS, Depth, IsAggregated. */
CREATE PROCEDURE DORLERIA_P_CollectionRead
	@CollectionURI VARCHAR(1024),
	@ItemPathPrefix VARCHAR(4000) = NULL,
	@IncludeDeleted INT = 1,
	@MinDepth INT = 0,
	@MaxDepth INT = 256,
	@TrimLength INT = 0
AS
BEGIN
	DECLARE @CollectionID INT

	SELECT @CollectionID = CollectionID FROM DORLERIA_COLLECTION WHERE CollectionURI = @CollectionURI
	SET @ItemPathPrefix = COALESCE(@ItemPathPrefix, '')

	SELECT n.NameID,
		CASE WHEN @TrimLength = 0 THEN n.ItemPath ELSE SUBSTRING(n.ItemPath, @TrimLength + 2, 4000) END,
		c.Kind, c.IncarnationTime, c.ChangeTime, ct.ContentKey, r.RepositoryURI, l.StreamLocator,
		u.UserName, c.FileSize, c.ContainerTime, c.RTS, n.Depth, COALESCE(s.IsAggregated, 0)
	FROM DORLERIA_NAME n
		JOIN DORLERIA_CHANGE c ON c.ChangeID = n.CurrentChangeID
		JOIN DORLERIA_USER u ON u.UserID = c.UserID
		LEFT JOIN DORLERIA_CONTENT ct ON ct.ContentID = c.ContentID
		LEFT JOIN DORLERIA_STREAM_REPOSITORY s ON s.ChangeSetID = c.ChangeSetID AND s.ContentID = c.ContentID AND s.ContentClass = 0
		LEFT JOIN DORLERIA_STREAM_LOCATOR l ON l.LocatorID = s.LocatorID
		LEFT JOIN DORLERIA_REPOSITORY r ON r.RepositoryID = s.RepositoryID
	WHERE n.CollectionID = @CollectionID
		AND (n.Depth = 0 OR EXISTS (SELECT * FROM DORLERIA_NAME pn JOIN DORLERIA_CHANGE pc ON pc.ChangeID = pn.CurrentChangeID
			WHERE pn.NameID = n.ParentID AND pc.Kind <> 3 AND pc.IncarnationTime = c.ContainerTime))
		AND n.Depth >= @MinDepth AND n.Depth <= @MaxDepth
		AND (@ItemPathPrefix = '' OR n.ItemPath = @ItemPathPrefix OR SUBSTRING(n.ItemPath, 1, LEN(@ItemPathPrefix) + 1) = @ItemPathPrefix + '/')
		AND (@IncludeDeleted <> 0 OR c.Kind <> 3)
	ORDER BY n.SortKey
END
