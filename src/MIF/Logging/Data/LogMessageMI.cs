/*
 * Defines the row shape for a log message, with column hints for width, alignment, header and
 * template. Source is declared with visible set to false, and Header gets 70% of the width.
 */
using System;
using System.Collections.Generic;
using Common;
using MIF.Data;

namespace MIF.Logging.Data
{
	public class LogMessageMI
	{
		[ColumnDescriptor(align:"right",width:"50px",header:"ID")]
		public long Sequence;

		[ColumnDescriptor(template:"long-datetime",width:"150px")]
		public DateTime EventTime;

		[ColumnDescriptor(template:"log-severity",width:"100px")]
		public string Severity;

		[ColumnDescriptor(template:"log-source",width:"160px",visible:false)]
		public string Source;

		[ColumnDescriptor(template:"log-body",width:"18px",header:"·")]
		public List<string> Body;

		[ColumnDescriptor(template:"log-header",width:"70%")]
		public string Header;
	}
}
