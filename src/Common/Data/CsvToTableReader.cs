using System.Linq;
using System;
using System.Data;
using System.IO;

namespace Common.Data
{
	/// <summary>
	/// This converter class wraps a table oriented stream of character data and presents it as an ADO.NET table object.
	/// Use the <code>Table</code> property to read the parsed data.
	/// </summary>
	public class CsvToTableReader
	{
		/// <summary>
		/// Transitional state machine for CSV path or stream load. "Names" is expected in the comma seperated value
		/// header if there is one. Use the HasColumnNames property to read the names.
		/// </summary>
		protected enum CsvState { initial, names, data, final }

		/// <summary>
		/// The converted table store.
		/// </summary>
		public DataTable Table
		{
			get;
		}

		/// <summary>Character seperator, semicolon by default.</summary>
		public char ColumnSeparator { get; set; }

		/// <summary>
		/// Encodings supported are any encoding that can be formulated by chosing from the
		/// System.Text.Encoding class. UTF-8 with BOM translation is the default.
		/// </summary>
		public System.Text.Encoding Encoding { get; set; }
		
		/// <summary>Boolean set: The first line holds the column names.</summary>
		public bool HasColumnNames {get;set;}

		/// <summary>Internal state machine moving from waiting to data</summary>
		protected CsvState State { get; set; }
		
		/// <summary>Default construction for the table model, Excel defaults for output encoding.</summary>
		public CsvToTableReader ()
		{
			Table = new DataTable();
			ColumnSeparator = ';';
			Encoding = System.Text.Encoding.UTF8;
		}

		/// <summary>Parse the given input stream using the configured encoding.</summary>
		public CsvToTableReader Parse(Stream argument)
		{
			// The StreamReader detects a BOM and overrides Encoding if one is found; disposing it
			// also closes the given stream.
			using(var io = new StreamReader(argument, Encoding, true)) Parse(io);
			return this;
		}
		
		/// <summary>Parse the given text.</summary>
		public CsvToTableReader Parse(string text)
		{
			return Parse(new StringReader(text));
		}
		
		/// <summary>Parse the given TextReader.</summary>
		public CsvToTableReader Parse(TextReader reader)
		{
			string s;
			var header = null as string[];
			
			// One reader parses once; a second Parse throws because State is never reset to
			// initial.
			if(State != CsvState.initial) throw new InvalidOperationException("E3016-04: CSV parsing fails in state "+State+".");
			
			State = HasColumnNames ? CsvState.names : CsvState.data;

			while(null != (s=reader.ReadLine())){
				if(State == CsvState.names){
					// Only the first line is the header; it is split with the same separator and
					// no quoting is handled.
					header = s.Split(ColumnSeparator);
					State = CsvState.data;
				}else{
					var entry = Table.NewRow();
					var fields = s.Split(ColumnSeparator);
					for(int i=0;i<fields.Length;i++){
						// Columns are added as wider rows appear, so earlier rows keep null in
						// later columns.
						if(i >= Table.Columns.Count){
							if(header != null && i < header.Length){
								var cname = header[i];
								if(String.IsNullOrEmpty(cname)){
									// An empty header name becomes "__" plus the index, e.g.
									// column 3 is "__3".
									cname = "__" + i;
								}else if(Table.Columns.Contains(cname)){
									// A duplicate name gets the index suffix, e.g. a second "id"
									// at index 2 becomes "id_2".
									cname = cname + "_" + i;
								}
								Table.Columns.Add(cname);
							}else{
								// Fields beyond the header get DataTable default names.
								Table.Columns.Add();
							}
						}
						entry[i] = this.NormalizeFieldValue(fields[i]);
					}
					Table.Rows.Add(entry);
				}
			}
			return this;
		}

		private string NormalizeFieldValue(string argument)
		{
			// Blank or whitespace-only fields are stored as null; others are trimmed.
			if(string.IsNullOrWhiteSpace(argument)) return null;
			return argument.Trim();
		}
	}
}
