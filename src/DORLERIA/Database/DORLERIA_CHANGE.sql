/* DORLERIA_CHANGE: the changes of the items (Kind: 3 delete, 4 file, 5 directory, 6 attribute).
   IncarnationTime names the life of an item from its creation to its deletion, ContainerTime the
   life of its container that it belongs to. */
CREATE TABLE DORLERIA_CHANGE
(
	ChangeID INT IDENTITY NOT NULL,
	ChangeSetID INT NOT NULL,
	NameID INT NOT NULL,
	UserID INT NOT NULL,
	Kind INT NOT NULL,
	ContainerTime DATETIME2 NULL,
	IncarnationTime DATETIME2 NOT NULL,
	ChangeTime DATETIME2 NOT NULL,
	ContentID INT NULL,
	FileSize BIGINT NULL,
	RTS DATETIME2 NOT NULL,
	CONSTRAINT DORLERIA_CHANGE_PK PRIMARY KEY (ChangeID)
)
