/*
 * Wraps OData JSON responses so generated code can read them as typed CLR values, and wraps call
 * arguments as JSON for requests. EdmValue takes a parsed response, unwraps its "value" payload
 * and reads the @odata annotations. It then hands out child EdmValue instances through its
 * indexers and enumerator, and each one parses its raw text on demand into bool, numbers, dates,
 * Guid or enums, with failed parses giving the type's default. EdmValueFactory exposes one shared
 * object that turns an EdmValue into each primitive through those same getters, and EdmArgument
 * turns named CLR values into JSON elements, nesting several under one object.
 */
using Edm;

using JSON;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Xml;

namespace Edm
{
	public interface IQueryArgs
	{
		IDictionary<string, string> QueryArgs { get; }
		CancellationToken Cancel { get; }
	}

	public class EdmArgument
	{
		public string Name { get; private set; }
		public JSON.Element Value { get; private set; }
		/// <summary>
		/// Builds a JSON object whose properties are the given arguments, keyed by each argument's
		/// Name, so a later argument with the same name replaces an earlier one; Name itself stays
		/// null.
		/// </summary>
		public EdmArgument( params EdmArgument[] args )
		{
			Value = new JSON.Element( JSON.ElementTypeEnum.Properties );
			foreach ( var arg in args )
				Value.Properties[ arg.Name ] = arg.Value;
		}
		public EdmArgument( string name, IEdmParameter arg )
		{
			Name = name;
			Value = arg.JsonElement;
		}
		public EdmArgument( string name, string arg )
		{
			Name = name;
			Value = new JSON.Element( arg );
		}
		public EdmArgument( string name, bool arg )
		{
			Name = name;
			Value = new JSON.Element( arg );
		}
		public EdmArgument( string name, int arg )
		{
			Name = name;
			Value = new JSON.Element( arg );
		}
		public EdmArgument( string name, double arg )
		{
			Name = name;
			Value = new JSON.Element( arg );
		}
		/// <summary>
		/// Round-trip kind keeps the DateTime's Kind in the text, so a UTC value carries a trailing
		/// Z and a local one its offset.
		/// </summary>
		public EdmArgument( string name, DateTime arg )
		{
			Name = name;
			Value = new JSON.Element( XmlConvert.ToString( arg, XmlDateTimeSerializationMode.RoundtripKind ) );
		}
		/// <summary>
		/// XmlConvert writes the ISO 8601 duration form, which is the form EdmValue.Duration tries
		/// first when reading.
		/// </summary>
		public EdmArgument( string name, TimeSpan arg )
		{
			Name = name;
			Value = new JSON.Element( XmlConvert.ToString( arg ) );
		}
		/// <summary>
		/// Invariant culture writes numbers with a dot decimal separator whatever the machine's
		/// locale.
		/// </summary>
		public EdmArgument( string name, object arg )
		{
			Name = name;
			Value = new JSON.Element( Convert.ToString( arg, CultureInfo.InvariantCulture ) );
		}
		public override string ToString()
		{
			return Value.ToString();
		}
	}

	public static class EdmValueFactory
	{
		/// <summary>
		/// Every property returns the same Factory instance typed as a different interface, so the
		/// caller picks the conversion by the property it uses.
		/// </summary>
		public static IEntityFactory<string> String { get { return Singleton; } }
		public static IEntityFactory<bool> Boolean { get { return Singleton; } }
		public static IEntityFactory<byte> Byte { get { return Singleton; } }
		public static IEntityFactory<DateTime> DateTime { get { return Singleton; } }
		public static IEntityFactory<TimeSpan> TimeSpan { get { return Singleton; } }
		public static IEntityFactory<decimal> Decimal { get { return Singleton; } }
		public static IEntityFactory<double> Double { get { return Singleton; } }
		public static IEntityFactory<float> Single { get { return Singleton; } }
		public static IEntityFactory<Guid> Guid { get { return Singleton; } }
		public static IEntityFactory<Int16> Int16 { get { return Singleton; } }
		public static IEntityFactory<Int32> Int32 { get { return Singleton; } }
		public static IEntityFactory<Int64> Int64 { get { return Singleton; } }
		public static IEntityFactory<SByte> SByte { get { return Singleton; } }
		private static Factory Singleton = new Factory();

		/// <summary>
		/// Each explicit implementation forwards to the matching EdmValue getter, so a parse
		/// failure gives that getter's default value rather than an exception.
		/// </summary>
		private class Factory : IEntityFactory<string>, IEntityFactory<bool>, IEntityFactory<byte>, IEntityFactory<DateTime>, IEntityFactory<TimeSpan>, IEntityFactory<decimal>, IEntityFactory<double>, IEntityFactory<float>, IEntityFactory<Guid>, IEntityFactory<short>, IEntityFactory<int>, IEntityFactory<long>, IEntityFactory<sbyte>
		{
			string IEntityFactory<string>.Create( EdmValue value )
			{
				return value.String;
			}

			bool IEntityFactory<bool>.Create( EdmValue value )
			{
				return value.Boolean;
			}

			byte IEntityFactory<byte>.Create( EdmValue value )
			{
				return value.Byte;
			}

			/// <summary>
			/// DateTime comes from the DateTimeOffset getter, which yields DateTime.MinValue for
			/// text it cannot parse.
			/// </summary>
			DateTime IEntityFactory<DateTime>.Create( EdmValue value )
			{
				return value.DateTimeOffset;
			}

			TimeSpan IEntityFactory<TimeSpan>.Create( EdmValue value )
			{
				return value.Duration;
			}

			decimal IEntityFactory<decimal>.Create( EdmValue value )
			{
				return value.Decimal;
			}

			double IEntityFactory<double>.Create( EdmValue value )
			{
				return value.Double;
			}

			float IEntityFactory<float>.Create( EdmValue value )
			{
				return value.Single;
			}

			Guid IEntityFactory<Guid>.Create( EdmValue value )
			{
				return value.Guid;
			}

			short IEntityFactory<short>.Create( EdmValue value )
			{
				return value.Int16;
			}

			int IEntityFactory<int>.Create( EdmValue value )
			{
				return value.Int32;
			}

			long IEntityFactory<long>.Create( EdmValue value )
			{
				return value.Int64;
			}

			sbyte IEntityFactory<sbyte>.Create( EdmValue value )
			{
				return value.SByte;
			}
		}
	}

	/// <summary>
	/// Represents a JSON-sourced EDM object.
	/// </summary>
	public class EdmValue : IEdmParameter, IEdmCollection<EdmValue>,
		IEdmValue<string>, IEdmValue<int>, IEdmValue<long>, IEdmValue<short>, IEdmValue<bool>, IEdmValue<DateTime>,
		IEdmValue<TimeSpan>, IEdmValue<double>, IEdmValue<float>, IEdmValue<decimal>, IEdmValue<Guid>, IEdmValue<SByte>, IEdmValue<byte>
	{
		/// <summary>
		/// Built from a null response, so it wraps an empty JSON object.
		/// </summary>
		public static readonly EdmValue Null = new EdmValue( null );
		private const string CONTEXT = "@odata.context",
			COUNT = "@odata.count",
			TYPE = "@odata.type",
			VALUE = "value",
			NAME = "Name";

		/// <summary>
		/// The payload this instance reads: the response's value property when present, otherwise
		/// the whole object, or for a child the element it was made from.
		/// </summary>
		private readonly JSON.Element json;
		private string raw { get { return json.Value; } }

		public string ODataContext { get; private set; }
		public string ODataType { get; private set; }
		public int ODataCount { get; private set; }
		public bool HasContent { get; set; }

		/// <summary>
		/// A null or non-object response is swapped for an empty object so the property lookups
		/// below need no null checks.
		/// </summary>
		public EdmValue( JSON.Element response )
		{
			if ( response == null || response.ValueType != JSON.ElementTypeEnum.Properties )
				response = new JSON.Element( JSON.ElementTypeEnum.Properties );
			if ( !response.Properties.TryGetValue( VALUE, out json ) )
				json = response;

			Element valueMembers;
			// A value array holding a single JSON null counts as an empty result: the array is
			// emptied in place, so SetContent sees zero members, leaves HasContent false and sets
			// ODataCount to 0.
			if ( response.Properties.TryGetValue( VALUE, out valueMembers ) && valueMembers.ValueType == ElementTypeEnum.Members &&
				valueMembers.Members.Count == 1 && valueMembers.Members[0].ValueType == ElementTypeEnum.Null )
			{
				response.Properties[VALUE].Members.Clear();
				ODataCount = -1;
			}
			else
			{
				Element valueContext;
				// The context URL is decoded before TypeFromContext inspects it for the entity
				// name.
				if ( response.Properties.TryGetValue( CONTEXT, out valueContext ) )
					ODataContext = WebUtility.UrlDecode( valueContext.Value );
				Element valueType;
				if ( response.Properties.TryGetValue( TYPE, out valueType ) )
					ODataType = valueType.Value;
				else if ( ODataContext != null )
					ODataType = TypeFromContext( ODataContext );
				Element valueCount;
				int count;
				// A missing or non-numeric count becomes -1 so that SetContent replaces it with
				// the payload's own length.
				ODataCount = response.Properties.TryGetValue( COUNT, out valueCount ) && int.TryParse( valueCount.Value, out count ) ? count : -1;
			}
			SetContent();
		}

		/// <summary>
		/// Builds a child view over part of an existing payload; index is the property name, or
		/// null for array items, in which case an object child's own Name property stands in.
		/// </summary>
		private EdmValue( JSON.Element data, string index )
		{
			json = data;
			ODataCount = -1;
			if ( json.ValueType == JSON.ElementTypeEnum.Properties )
			{
				Element valueType;
				if ( json.Properties.TryGetValue( TYPE, out valueType ) )
					ODataType = valueType.Value;
				Element valueName;
				if ( index == null && json.Properties.TryGetValue( NAME, out valueName ) )
					index = valueName.Value;
			}
			// ODataContext is still unset on this new instance, so a child indexed by Orders gets
			// the context ('Orders') and an item with no index gets an empty string.
			ODataContext = index == null ? string.Empty : ODataContext + "('" + index + "')";
			SetContent();
		}

		private void SetContent()
		{
			int length;
			switch ( json.ValueType )
			{
			case JSON.ElementTypeEnum.Properties:
				length = json.Properties.Count;
				break;
			case JSON.ElementTypeEnum.Members:
				length = json.Members.Count;
				break;
			case JSON.ElementTypeEnum.Null:
				ODataCount = length = -1;
				break;
			default:
				length = -1;
				break;
			}
			HasContent = 0 < length || ODataCount == 0;
			if ( 0 > ODataCount )
				ODataCount = length;
		}

		/// <summary>
		/// Extracts an entity type name only from single-entity contexts ending in /$entity, and
		/// returns null for any other context. For $metadata#People('a')/$entity the /$entity
		/// segment is cut, the key is dropped at the first '(', and the text after the last '/' or
		/// '#' leaves People.
		/// </summary>
		private static string TypeFromContext( string context )
		{
			if ( !context.EndsWith( "/$entity" ) )
				return null;
			var index = context.LastIndexOf( '/' );
			var prefix = context.Substring( 0, index );
			if ( 0 < prefix.Length && prefix[prefix.Length - 1] == ')' )
			{
				index = prefix.IndexOf( '(' );
				prefix = prefix.Substring( 0, index );
			}
			index = prefix.LastIndexOfAny( new char[] { '/', '#' } );
			if ( 0 <= index )
				prefix = prefix.Substring( index + 1 );
			return prefix;
		}

		/// <summary>
		/// Returns null when this is not a JSON object or lacks the property; the child is given
		/// the property name as its context.
		/// </summary>
		public EdmValue this[string name]
		{
			get
			{
				Element value;
				return json.ValueType == JSON.ElementTypeEnum.Properties && json.Properties.TryGetValue( name, out value ) ? new EdmValue( value, name ) : null;
			}
		}

		/// <summary>
		/// Returns null unless this is a JSON array; the index goes straight to the member list.
		/// </summary>
		public EdmValue this[int index]
		{
			get
			{
				return json.ValueType == JSON.ElementTypeEnum.Members ? new EdmValue( json.Members[index], null ) : null;
			}
		}

		public int Count { get { return json.Members.Count; } }
		public override string ToString()
		{
			return ODataContext + " " + json.ValueType.ToString();
		}

		/// <summary>
		/// Looks the key up directly in json.Properties and gives that property's raw text, or null
		/// when it is absent.
		/// </summary>
		public bool TryGetValue( string key, out string value )
		{
			Element jvalue;
			var result = json.Properties.TryGetValue( key, out jvalue );
			value = result ? jvalue.Value : null;
			return result;
		}

		/// <summary>
		/// Enum.TryParse accepts a member name (case-sensitive) or a number; null or unmatched text
		/// leaves default(T).
		/// </summary>
		public T EnumParse<T>() where T : struct
		{
			T result;
			Enum.TryParse( raw, out result );
			return result;
		}

		public bool IsNull { get { return json.ValueType == ElementTypeEnum.Null; } }

		/// <summary>
		/// True only for a present, non-null property of a JSON object, so a property sent as JSON
		/// null counts as not loaded.
		/// </summary>
		public bool IsLoaded( string name )
		{
			Element member;
			return json.ValueType == ElementTypeEnum.Properties && json.Properties.TryGetValue( name, out member ) && member.ValueType != ElementTypeEnum.Null;
		}

		/// <summary>Base-64 encoded string.</summary>
		public string Binary { get { return raw; } }
		/// <summary>
		/// The primitive getters share one pattern: TryParse on the raw text, with the result left
		/// at the type's default (false, 0 or Guid.Empty) when the text is null or unparsable, so
		/// they never throw.
		/// </summary>
		public bool Boolean { get { bool result; bool.TryParse( raw, out result ); return result; } }
		public byte Byte { get { byte result; byte.TryParse( raw, out result ); return result; } }

		/// <summary>No time component otherwise same as DateTimeOffset.</summary>
		public DateTime Date { get { return DateTimeOffset; } }

		/// <summary>Represents an instant in time, expressed as a date and time of day.</summary>
		public DateTime DateTimeOffset
		{
			get
			{
				DateTime result;
				// T and Z become spaces so DateTime.TryParse reads plain date and time text; with
				// the Z gone the written clock time is kept instead of being converted from UTC to
				// local. Null or unparsable text gives DateTime.MinValue.
				return raw == null || !DateTime.TryParse( raw.Replace( "T", " " ).Replace( "Z", " " ), out result ) ? DateTime.MinValue : result;
			}
		}

		/// <summary>Duration of time.</summary>
		public TimeSpan Duration
		{
			get
			{
				TimeSpan result;
				try
				{
					// OData writes a duration in the ISO 8601 period format, such as "PT1H30M".
					return XmlConvert.ToTimeSpan( raw );
				}
				catch ( FormatException )
				{
					// Other text gets the same replacement as dates, and anything TimeSpan cannot
					// parse gives TimeSpan.Zero.
					return raw == null || !TimeSpan.TryParse( raw.Replace( "T", " " ).Replace( "Z", " " ), out result ) ? TimeSpan.Zero : result;
				}
			}
		}

		/// <summary>Time value ranging from 0:0:0.zero to 23:59:59.999999999999.</summary>
		public DateTime TimeOfDay { get { return DateTimeOffset; } }
		/// <summary>
		/// Decimal, double and float parse with the invariant culture, matching the dot decimal
		/// separator used in JSON numbers.
		/// </summary>
		public decimal Decimal { get { decimal result; decimal.TryParse( raw, CultureInfo.InvariantCulture, out result ); return result; } }
		public double Double { get { double result; double.TryParse( raw, CultureInfo.InvariantCulture, out result ); return result; } }
		public float Single { get { float result; float.TryParse( raw, CultureInfo.InvariantCulture, out result ); return result; } }
		public Guid Guid { get { Guid result; Guid.TryParse( raw, out result ); return result; } }
		public Int16 Int16 { get { Int16 result; Int16.TryParse( raw, out result ); return result; } }
		public Int32 Int32 { get { Int32 result; Int32.TryParse( raw, out result ); return result; } }
		public Int64 Int64 { get { Int64 result; Int64.TryParse( raw, out result ); return result; } }
		public string String { get { return raw; } }
		public SByte SByte { get { SByte result; SByte.TryParse( raw, out result ); return result; } }
		public object Data { get { return raw; } }

		/// <summary>
		/// Objects yield one child per property through the name indexer, arrays yield each member
		/// through the index indexer, and null or scalar payloads yield nothing.
		/// </summary>
		public IEnumerator<EdmValue> GetEnumerator()
		{
			switch ( json.ValueType )
			{
			case JSON.ElementTypeEnum.Properties:
				foreach ( var key in json.Properties.Keys )
					yield return this[key];
				break;
			case JSON.ElementTypeEnum.Members:
				for ( var i = 0; i < json.Members.Count; ++i )
					yield return this[i];
				break;
			}
		}

		/// <summary>
		/// Returns a new list of the property names, or an empty list for anything but an object,
		/// so changing it does not touch the payload.
		/// </summary>
		public List<string> Properties
		{
			get
			{
				return json.ValueType == ElementTypeEnum.Properties ? new List<string>( json.Properties.Keys ) : new List<string>();
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
		public JSON.Element JsonElement { get { return json; } }
		/// <summary>
		/// Value gives the JSON element itself, while the explicit IEdmValue implementations below
		/// give the parsed primitive for each type.
		/// </summary>
		public object Value { get { return json; } }
		string IEdmValue<string>.Value { get { return String; } }
		bool IEdmValue<bool>.Value { get { return Boolean; } }
		byte IEdmValue<byte>.Value { get { return Byte; } }
		DateTime IEdmValue<DateTime>.Value { get { return DateTimeOffset; } }
		TimeSpan IEdmValue<TimeSpan>.Value { get { return Duration; } }
		decimal IEdmValue<decimal>.Value { get { return Decimal; } }
		double IEdmValue<double>.Value { get { return Double; } }
		float IEdmValue<float>.Value { get { return Single; } }
		Guid IEdmValue<Guid>.Value { get { return Guid; } }
		short IEdmValue<short>.Value { get { return Int16; } }
		int IEdmValue<int>.Value { get { return Int32; } }
		long IEdmValue<long>.Value { get { return Int64; } }
		sbyte IEdmValue<sbyte>.Value { get { return SByte; } }
	}
}

namespace Edm
{
	/// <summary>
	/// Marks an EDM object that can be interpreted as a C# collection.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public interface IEdmCollection<out T> : IEnumerable<T>
	{
		T this[int index] { get; }
	}

	public interface IEdmParameter
	{
		JSON.Element JsonElement { get; }
	}

	public interface IEdmValue<out T>
	{
		/// <summary>
		/// Gets the CLR primitive value.
		/// </summary>
		T Value { get; }
	}

	/// <summary>
	/// Turns an EdmValue into a T; EdmValueFactory implements it for the primitive types.
	/// </summary>
	public interface IEntityFactory<out T>
	{
		T Create( EdmValue value );
	}
}

namespace Edm
{
	public interface IEdmSet<out T> : IEnumerable<T>
	{
		T Find( params string[] key );
	}
}

namespace Edm
{
	/// <summary>
	/// Marks an object that can have properties not defined in the structure.
	/// </summary>
	public interface IOpenType
	{
		/// <summary>
		/// Gets or sets a dynamic open member.
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		object this[string key] { get; set; }
		IEnumerable<string> GetOpenMembers();
	}
}
