/*
 * Supplies, through ITypeSet.GetTypes, a fixed list of the shared MI types: source and enumerator
 * interfaces, data classes, base classes, converters, readers, serializers, attributes and trace
 * flags.
 */
using System;
using System.Collections.Generic;
using Common;
using MIF.Abstract;
using MIF.Converters;
using MIF.Data;
using MIF.Data.Attributes;
using MIF.Diagnostics;
using MIF.Extensions;
using MIF.Reader;
using MIF.Serialization;

namespace MIF.Configuration
{
	class MIF_CommonComponentTypeSet : ITypeSet
	{
		/// <summary>
		/// GetTypes returns this array itself, so callers see exactly these entries in this order;
		/// a type added here becomes part of the set.
		/// </summary>
		private static readonly Type[] _types = {typeof(IMISource),
												 typeof(IMIEnumerator),
												 typeof(MIConnector),
												 typeof(MIDestination),
												 typeof(MIEnumerator),
												 typeof(MIManager),
												 typeof(MISourceBase),
												 typeof(MIStatefulObject),
												 typeof(MISerializer),
												 typeof(MIRecordSet),
												 typeof(MIRecordSetFactory),
												 typeof(MIResultExtensions),
												 typeof(MIResultReader),
												 typeof(MIQueryParser),
											 	 typeof(MIQueryAnalyzer),
											 	 typeof(MIRecordSetConverter),
											 	 typeof(MICellTemplateAttribute),
											 	 typeof(MIPipeNameGenerator),
											 	 typeof(MISegment),
											 	 typeof(MIRootSegment),
											 	 typeof(MITraceFlag),
											 	 typeof(MIErrorInfo),
											 	 typeof(MIErrorConverter),
											     typeof(MIAdapterParameters),
							 					};

		public IEnumerable<Type> GetTypes() => _types;
	}
}
