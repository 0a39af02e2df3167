using System;

using Common;

namespace QUASADEX.Attributes
{
	/// <summary>
	/// Serialization identifier applied to classes, properties and fields.
	/// The number and realm together form an identifier that is mapped to the
	/// tag used at serialization time. If the number is given without the realm
	/// the default realm ("quasadex") is used.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
	[GeneratorIgnore]
	public class SerializationSyntaxAttribute : Attribute, ISerializationIdentifierAttribute
	{
		/// <summary>
		/// Context and GUID are the only kinds handled here by value; any other ID acts as its own
		/// tag.
		/// </summary>
		public SyntaxIdentifier ID { get; private set; }

		/// <summary>
		/// The value of the identifier number.
		/// </summary>
		public long Number { get; private set; }

		/// <summary>
		/// Set only by the string constructor; otherwise it stays Guid.Empty.
		/// </summary>
		public Guid Guid { get; private set; }

		public bool IsGuid
		{
			get
			{
				return ID == SyntaxIdentifier.GUID;
			}
		}

		/// <summary>
		/// Context and GUID identifiers count as nested, and every other ID counts as top level.
		/// </summary>
		public bool IsTopLevel
		{
			get
			{
				return !(ID == SyntaxIdentifier.Context || ID == SyntaxIdentifier.GUID);
			}
		}

		/// <summary>
		/// The value of the identifier realm.
		/// </summary>
		public string Realm { get; }

		/// <summary>
		/// The tag to be used on the wire.
		/// </summary>
		public int Tag
		{
			get
			{
				// For Context the number is cast to int, so a value beyond int range wraps. For
				// example, 5 becomes tag 5.
				return (ID != SyntaxIdentifier.Context) ? (int)ID : (int)Number;
			}
		}

		/// <summary>
		/// Number stays 0 and the realm is the default one.
		/// </summary>
		public SerializationSyntaxAttribute(SyntaxIdentifier id)
		{
			Realm = "quasadex"; ID = id;
		}

		/// <summary>
		/// Constructor for a context identifier in the default realm.
		/// </summary>
		/// <param name="number"></param>
		public SerializationSyntaxAttribute(long number)
		{
			Realm = "quasadex"; Number = number;
			ID = SyntaxIdentifier.Context;
		}

		/// <summary>
		/// Constructor for a context identifier in the given realm.
		/// </summary>
		/// <param name="number"></param>
		public SerializationSyntaxAttribute(long number, string realm)
		{
			Number = number;
			// A realm must be given here; null throws instead of using the default.
			Realm = realm ?? throw new ArgumentNullException();
			ID = SyntaxIdentifier.Context;
		}

		/// <summary>
		/// Constructor for a guid identifier.
		/// </summary>
		/// <param name="s">The string representation of the guid.</param>
		public SerializationSyntaxAttribute(string s)
		{
			// A string that is not a valid guid throws FormatException while the attribute is
			// built.
			Realm = "quasadex"; Guid = new Guid(s);
			ID = SyntaxIdentifier.GUID;
		}

		public override string ToString()
		{
			// Prints ID, Number and Realm, for example "SerializationSyntax(Context, 5,
			// quasadex)".
			return "SerializationSyntax(" + string.Join(", ", ID, Number, Realm) + ")";
		}
	}
}
