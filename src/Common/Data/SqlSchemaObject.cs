/*
 * Describes one schema object and parses it from SQL text. The reader walks the token stream with
 * a small state machine over "create [or alter] type name" and keeps everything from the token
 * after the name to the end of the text. The object fingerprints that tail with SHA-256, so the
 * installer can tell a changed definition from an unchanged one.
 */
using Common.Tokenization;
using Common.Tokens;
using System;
using System.IO;

namespace Common.Data
{
    public class SqlSchemaObject
    {
        public SqlSchemaObjectType ObjectType { get; private set; }
        public string Name { get; private set; }
        public string SQL { get; private set; }
        public string Checksum { get; private set; }

        /// <summary>
        /// A none type is rejected with ArgumentNullException, which is how a file that ends before
        /// its object type is reported.
        /// </summary>
        public SqlSchemaObject(SqlSchemaObjectType sotype, string name, string sqltail)
        {
            if (sotype == SqlSchemaObjectType.none)
                throw new ArgumentNullException("sotype");
            if (name == null)
                throw new ArgumentNullException("name");

            ObjectType = sotype;
            Name = name;
            SQL = sqltail;
            // Hashes the UTF-8 bytes of the tail and encodes them with ToBase32; any edit, even to
            // whitespace, gives a new checksum, which the installer treats as a changed object.
            Checksum = System.Security.Cryptography.SHA256.Create().ComputeHash(SQL.ToUTF8()).ToBase32();
        }
    }

    /// <summary>
    /// Accepts a leading run of comments, then "create", an optional "or alter", the object type
    /// and its name.
    /// </summary>
    public class SqlSchemaObjectReader
    {
        public SqlSchemaObject Read(Stream stream)
        {
            TokenReader reader = new TokenReader();

            // Reads the whole stream up front, because the tail is cut from the text by token
            // position.
            StreamReader source = new StreamReader(stream);

            string text = source.ReadToEnd();

            // Steps: 0 start of file, 1 "create", 2 object type, 3 name, 4 tail, 5 "alter" after
            // "or".
            int step = 0;
            SqlSchemaObjectType sotype = SqlSchemaObjectType.none;
            string name = null;
            string sql = null;

            foreach (Token token in reader.Read(text))
            {
                switch (step)
                {
                    case 0: // file-start
                        if (token is StartOfFile)
                            step = 1;
                        else
                            throw new SqlSchemaException("E2283-09: SQL schema object reader unexpected token " + token + ".");
                        break;
                    // Comments are skipped only here, before "create"; a comment at step 2 or 3
                    // throws.
                    case 1: // create
                        if (token is Identifier)
                        {
                            if (token.Match("create"))
                                step = 2;
                            else
                                throw new SqlSchemaException("E2283-10: SQL schema object reader expected 'create'.");
                        }
                        else if (token is Comment)
                        {
                        }
                        else
                            throw new SqlSchemaException("E2283-11: SQL schema object reader unexpected token " + token + ".");
                        break;
                    case 2: // object-type-id
                        if (token is Identifier)
                        {
                            // The step is set to 3 here and overridden to 5 for "or", so "create
                            // or alter view v" goes through step 5 and back to step 2 before it
                            // reaches the name.
                            step = 3;
                            if (token.Match("table"))
                                sotype = SqlSchemaObjectType.table;
                            else if (token.Match("procedure"))
                                sotype = SqlSchemaObjectType.procedure;
                            else if (token.Match("function"))
                                sotype = SqlSchemaObjectType.function;
                            else if (token.Match("view"))
                                sotype = SqlSchemaObjectType.view;
                            else if (token.Match("or"))
                                step = 5;
                            else
                                throw new NotSupportedException("E3756-14: SQL schema object-type " + token.Value.Quote() + " was not supported.");
                        }
                        else
                            throw new SqlSchemaException("E2283-12: SQL schema object reader unexpected token " + token + ".");
                        break;
                    case 3: // object-name-id
                        if (token is Identifier)
                        {
                            name = token.Value;
                            step = 4;
                        }
                        else
                            throw new SqlSchemaException("E2283-13: SQL schema object reader unexpected token " + token + ".");
                        break;
                    case 4: // sql...
                        // Example: in "create table users (id int)" the first token after the name
                        // is "(", so the tail is "(id int)" plus anything after it up to the end
                        // of the text.
                        sql = text.Substring(token.Location.StartPosition);
                        break;

                    case 5:
                        if (token.Match("alter"))
                            step = 2;
                        else
                            throw new SqlSchemaException("E4655-02: SQL schema unexpected token " + token.Value.Quote() + ", expected 'alter'.");
                        break;
                }

                // Stops at the first tail token, so later tokens are not inspected; if the text
                // ends before any token follows the name, sql stays null.
                if (sql != null)
                    break;
            }

            return new SqlSchemaObject(sotype, name, sql);
        }

        /// <summary>
        /// Encodes the string as UTF-8 for the stream overload, which reads it back with
        /// StreamReader's default UTF-8 decoding.
        /// </summary>
        public SqlSchemaObject Read(string sqltext)
        {
            return Read(new MemoryStream(sqltext.ToUTF8()));
        }
    }
}
