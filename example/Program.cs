/*
 * Reads an EDMX metadata document, from the first argument or a default path, and prints the
 * mapped C# type text for every entity property, entity set, function and action. It then builds a
 * collection response as Element nodes, walks its members through EdmValue, and prints the JSON
 * body built by nesting EdmArgument values.
 */
using Edm;

using Edmx;

using JSON;

using System;
using System.Xml;

namespace Example
{
	public static class Program
	{
		public static void Main( string[] args )
		{
			// 1. The metadata document mapped to C# type text.
			var schema = new EdmType( XmlReader.Create( args.Length > 0 ? args[0] : "example/metadata.xml" ) );
			// Enum types are registered before any EdmxTypes is built, so properties and
			// parameters of those types map as enums.
			foreach ( var type in schema.FindAll( "EnumType" ) )
				EdmxTypes.AddEnum( type );
			foreach ( var type in schema.FindAll( "EntityType" ) )
				foreach ( var property in type.Contains )
					Console.WriteLine( "{0}.{1}: {2}", type["Name"], property["Name"], new EdmxTypes( property ).ReturnedType );
			foreach ( var container in schema.FindAll( "EntityContainer" ) )
				foreach ( var set in container.FindAll( "EntitySet" ) )
					Console.WriteLine( "{0}: {1}", set["Name"], new EdmxTypes( set ).ReturnedType );
			foreach ( var node in schema.Contains )
				if ( node.Type == "Function" || node.Type == "Action" )
				{
					var operation = new EdmxTypes( node );
					Console.WriteLine( "{0}({1}): {2}", node["Name"], operation.Args, operation.ReturnedType );
				}

			// 2. A collection response, as a client would have parsed it, read with EdmValue.
			var people = new Element( ElementTypeEnum.Members );
			foreach ( var name in new[] { "Alice", "Bob" } )
			{
				var person = new Element( ElementTypeEnum.Properties );
				person.Properties["Name"] = new Element( name );
				// Ages follow the member count before each add: 30 for Alice, 42 for Bob.
				person.Properties["Age"] = new Element( 30 + 12 * people.Members.Count );
				people.Members.Add( person );
			}
			var response = new Element( ElementTypeEnum.Properties );
			response.Properties["@odata.context"] = new Element( "http://localhost/svc/$metadata#People" );
			response.Properties["value"] = people;
			// Enumerating a response yields the members of its value array.
			foreach ( var person in new EdmValue( response ) )
				Console.WriteLine( "{0}: Age {1}", person.ODataContext, person["Age"].Int32 );

			// 3. The JSON body of an operation call.
			Console.WriteLine( new EdmArgument( new EdmArgument( "years", 40 ), new EdmArgument( "color", "Green" ),
				new EdmArgument( "since", new DateTime( 2020, 1, 2, 0, 0, 0, DateTimeKind.Utc ) ) ) );
		}
	}
}
