using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace JSON
{
	public enum ElementTypeEnum
	{
		Null,
		Properties,
		Members,
		String,
		Number,
		Boolean
	}

	/// <summary>
	/// A JSON document node: an object, an array, a scalar or null.
	/// </summary>
	public class Element
	{
		public ElementTypeEnum ValueType { get; private set; }
		public OrderedDictionary<string, Element> Properties { get; private set; }
		public List<Element> Members { get; private set; }
		/// <summary>
		/// A scalar's text, numbers in the invariant culture; null for null, objects and arrays.
		/// </summary>
		public string Value { get; private set; }

		public Element( ElementTypeEnum type )
		{
			ValueType = type;
			if ( type == ElementTypeEnum.Properties )
				Properties = new OrderedDictionary<string, Element>();
			else if ( type == ElementTypeEnum.Members )
				Members = new List<Element>();
		}
		public Element( string value )
		{
			ValueType = ElementTypeEnum.String;
			Value = value;
		}
		public Element( bool value )
		{
			ValueType = ElementTypeEnum.Boolean;
			Value = value ? "true" : "false";
		}
		public Element( int value )
		{
			ValueType = ElementTypeEnum.Number;
			Value = value.ToString( CultureInfo.InvariantCulture );
		}
		public Element( double value )
		{
			ValueType = ElementTypeEnum.Number;
			Value = value.ToString( CultureInfo.InvariantCulture );
		}

		/// <summary>
		/// The element written as JSON text.
		/// </summary>
		public override string ToString()
		{
			switch ( ValueType )
			{
			case ElementTypeEnum.Properties:
				var properties = new List<string>();
				foreach ( var property in Properties )
					properties.Add( JsonSerializer.Serialize( property.Key ) + ":" + property.Value );
				return "{" + string.Join( ",", properties ) + "}";
			case ElementTypeEnum.Members:
				return "[" + string.Join( ",", Members ) + "]";
			case ElementTypeEnum.String:
				return JsonSerializer.Serialize( Value );
			case ElementTypeEnum.Null:
				return "null";
			default:
				return Value;
			}
		}
	}
}
