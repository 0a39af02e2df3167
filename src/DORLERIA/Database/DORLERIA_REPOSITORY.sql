/* DORLERIA_REPOSITORY: the repositories that streams are written to and collections replicate
   with, by location ("." is the store of this database). */
CREATE TABLE DORLERIA_REPOSITORY
(
	RepositoryID INT IDENTITY NOT NULL,
	RepositoryURI VARCHAR(1024) NOT NULL,
	RegistrationTime DATETIME2 NOT NULL,
	CONSTRAINT DORLERIA_REPOSITORY_PK PRIMARY KEY (RepositoryID)
)
