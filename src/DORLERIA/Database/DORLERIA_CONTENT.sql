/* DORLERIA_CONTENT: the contents known to this database by their SHA-256 digest; Content holds
   the bytes of those put into the database store (DORLERIA_P_Repository_PUT). */
CREATE TABLE DORLERIA_CONTENT
(
	ContentID INT IDENTITY NOT NULL,
	ContentKey VARBINARY(32) NOT NULL,
	ContentLength BIGINT NULL,
	Content IMAGE NULL,
	RegistrationTime DATETIME2 NOT NULL,
	CONSTRAINT DORLERIA_CONTENT_PK PRIMARY KEY (ContentID)
)
