using SQL2DB.Tokens;

namespace SQL2DB.Language.DML
{
	/// <summary>
	/// Defines a syntax instance to read a comma separated value list enclosed in round brackets.
	/// </summary>
	internal class ValueListSyntax
	{
		public bool CanBeEmpty
		{
			get;
		}

		public ValueListSyntax(bool canbeempty = false)
		{
			this.CanBeEmpty = canbeempty;
		}

		/// <summary>
		/// Parse the provided input for the value list syntax.
		/// </summary>
		public ValueList Parse(ISQLParserContext reader)
		{
			return Parse(new ValueList(), reader);
		}

		/// <summary>
		/// A null list is replaced by a new one. The opening bracket has already been read; an
		/// immediate closing bracket means an empty list, which is allowed only when CanBeEmpty is
		/// set.
		/// </summary>
		public ValueList Parse(ValueList list, ISQLParserContext reader)
		{
			list = list ?? new ValueList();
			if (reader.Match(typeof(BracketClose)))
			{
				if (!CanBeEmpty)
					throw new Exceptions.ParserSyntaxErrorException(reader.Location, "value collection cannot be empty.");
			}
			else
			{
				// At least one expression is read, then one more after each comma.
				do
				{
					list.Add(reader.ParseExpression());
				} while (reader.Read<Comma>());
			}
			return list;
		}
	}
}
