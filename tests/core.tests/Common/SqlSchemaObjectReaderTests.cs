/*
 * Checks that the schema reader skips leading block comments and takes the object type and name
 * from a create or create-or-alter statement. The text after the name becomes the object's SQL.
 * Scripts that do not start with create are rejected.
 */
using Common.Data;
using Xunit;

namespace core.tests.Common;

public class SqlSchemaObjectReaderTests
{
    [Fact]
    public void ReadsTheObjectOfEachCommentedScript()
    {
        var reader = new SqlSchemaObjectReader();
        // The comment holds quotes and the words create table, so all of it must be skipped; the
        // expected SQL is everything from the parenthesis after users onward.
        string table = "/* Users of the service.\r\n   'quoted' words and create table x stay in the comment. */\r\n" +
            "create table users\r\n(\r\n   id int not null,\r\n   name varchar(40)\r\n)\r\n";
        string procedure = "/* one */ /* two */\nCREATE PROCEDURE user_add @name varchar(40) AS\n" +
            "insert into users (name) values (@name)\n";
        string alter = "create or alter procedure user_count as select count(*) from users where name <> '/* */'";

        var o1 = reader.Read(table);
        var o2 = reader.Read(procedure);
        var o3 = reader.Read(alter);

        Assert.Equal((SqlSchemaObjectType.table, "users"), (o1.ObjectType, o1.Name));
        Assert.Equal(table.Substring(table.IndexOf("(\r\n")), o1.SQL);
        Assert.Equal((SqlSchemaObjectType.procedure, "user_add"), (o2.ObjectType, o2.Name));
        Assert.StartsWith("@name varchar(40) AS\n", o2.SQL);
        Assert.Equal((SqlSchemaObjectType.procedure, "user_count"), (o3.ObjectType, o3.Name));
        Assert.StartsWith("as select count(*)", o3.SQL);
        // The two procedure scripts differ, so their checksums must differ too.
        Assert.NotEqual(o2.Checksum, o3.Checksum);
    }

    [Fact]
    public void ScriptsNotStartingWithCreateAreRejected()
    {
        var reader = new SqlSchemaObjectReader();

        Assert.Throws<SqlSchemaException>(() => reader.Read("/* header */ insert into users values (1)"));
        // With the comment never closed, no create statement is reached, and this also fails.
        Assert.Throws<SqlSchemaException>(() => reader.Read("/* header never closed\ncreate table users (id int)"));
    }
}
