using SQL2DB;
using Common;
using SQL2DB.Interfaces;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;
using SQL2DB.Op;
using SQL2DB.Op.Catalog;
using SQL2DB.Op.Load;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SQL2DB.Interop
{
	public static class InstructionFactory
	{
        /// <summary>
        /// One lock guards the attribute cache; the code map is filled only in the static
        /// constructor and is only read after that.
        /// </summary>
        private static readonly object _syncroot = new object();
        private static readonly Dictionary<string, InstructionCode> _codemap = new Dictionary<string, InstructionCode>();
        private static readonly Dictionary<Type, Op.OpcodeAttribute> _attributes = new Dictionary<Type, Op.OpcodeAttribute>();

		static  InstructionFactory()
		{
			// buildup the map which goes from an instruction name to an instruction code
			foreach (InstructionCode code in Enum.GetValues(typeof(InstructionCode)).OfType<InstructionCode>())
			{
				// Keyed by enum member name, so an instruction type is linked to its code only
				// when its class name equals that name exactly.
				_codemap[code.ToString()] = code;
			}
		}

		/// <summary>
		/// Create a parameter reference for a stored procedure call.
		/// </summary>
		public static IParameterInfo	CreateParameterInfo(string name, Object value)
		{
			return new SQLParameterInfo(name, CreateParameterLoadInstruction(value));
		}

		/// <summary>
		/// Creates a new load instruction for the provided value.
		/// </summary>
		/// <exception cref="NotSupportedException"></exception>
		public static Instruction CreateParameterLoadInstruction(Object value)
		{
			// Every supported value becomes a load instruction flagged as command data; a type not
			// listed throws NotSupportedException.
			LoadInstruction result;
			if (value == null)
				result = new LoadNull();
			else if (value is DBNull)
				result = new LoadNull();
			else if (value is Int32)
			{
				var item = (Int32)value;
				result = new LoadInt32(item);
			}
			else if (value is Int64)
			{
				var item = (Int64)value;
				result = new LoadInt64(item);
			}
			else if (value is String)
			{
				var item = (String)value;
				result = new LoadString(item);
			}
			else if (value is Boolean)
			{
				var item = (Boolean)value;
				// Booleans are loaded as Int32: true as 1, false as 0.
				result = new LoadInt32(item ? 1 : 0);
			}
			else if (value is Byte[])
			{
				var item = value as Byte[];
				result = new LoadBinary(item);
			}
			else if (value is MemoryStream)
			{
				var item = value as MemoryStream;
				result = new LoadBinary(item.ToArray());
			}
			else if (value is Stream)
			{
				var item = value as Stream;
				using (MemoryStream ms = new MemoryStream())
				{
					item.CopyTo(ms);
					result = new LoadBinary(ms.ToArray());
				}
			}
			else if (value is Double)
			{
				var item = (Double)value;
				result = new LoadFloat(item);
			}
			else if (value is DateTime)
			{
				var item = (DateTime)value;
				result = new LoadDateTime(item);
			}
			else if (value.GetType().IsEnum)
			{
				// Enums are converted to Int32; an underlying value outside the Int32 range makes
				// Convert.ChangeType throw OverflowException.
				var item = (Int32)Convert.ChangeType(value, typeof(Int32));
				result = new LoadInt32(item);
			}
			else
			{
				throw new NotSupportedException("E2145-08: SQL: unable to load value of type [" + value.GetType().Name + "].");
			}

			result.IsCommandData = true;
			return result;
		}


		public static InstructionCode GetInstructionCode(Type instype, out OpcodeAttribute attribute)
		{
			lock (_syncroot)
			{
                // first make sure we have a record of the opcode attribute of this type
				if (!_attributes.TryGetValue(instype, out attribute) )
				{
					// Only types that have the attribute are cached, so a type without it is
					// looked up again on every call and throws each time.
					attribute = instype.GetCustomAttributes(false).OfType<OpcodeAttribute>().FirstOrDefault();
					if (attribute != null)
					{
						attribute.Instruction = instype;
						_attributes.Add(instype, attribute);
					}
				}
                // didn't we have a valid attribute? throw an exception
				if (attribute == null)
					throw new ArgumentException($"E2446-07: type [" + instype + $"] has no [OpcodeAttribute].");
				
				// now, make sure we have a record of what instruction code is associated with this type.
				if (!_codemap.ContainsKey(instype.Name))
					throw new ArgumentException($"E2446-08: type [" + instype + $"] has no associated instruction code.");
				return _codemap[instype.Name];
			}
		}

		public static InstructionCode GetInstructionCode(Type instype)
		{
			return GetInstructionCode(instype, out _);
		}
	}
}
