/*
 * Tests EdmType parsing of a small EDMX schema and EdmxTypes mapping its properties, sets and
 * operations to C# type text. The METADATA document refers to types both by the alias D and by the
 * full namespace. The expectations show both forms shortened to bare names, and Collection(...)
 * rewritten as Collection<...>.
 */
using Edmx;

using System.IO;
using System.Xml;

using Xunit;

namespace Tests
{
	public class EdmxTests
	{
		private const string METADATA = @"<?xml version=""1.0"" encoding=""utf-8""?>
<edmx:Edmx Version=""4.0"" xmlns:edmx=""http://docs.oasis-open.org/odata/ns/edmx"">
	<edmx:DataServices>
		<Schema Namespace=""Demo.Model"" Alias=""D"" xmlns=""http://docs.oasis-open.org/odata/ns/edm"">
			<EnumType Name=""Color"">
				<Member Name=""Red"" Value=""0""/>
			</EnumType>
			<EntityType Name=""Person"">
				<Key>
					<PropertyRef Name=""Name""/>
				</Key>
				<Property Name=""Name"" Type=""Edm.String""></Property>
				<Property Name=""Age"" Type=""Edm.Int32""/>
				<Property Name=""Tags"" Type=""Collection(Edm.String)""/>
				<Property Name=""Favourite"" Type=""D.Color""/>
				<NavigationProperty Name=""Friends"" Type=""Collection(Demo.Model.Person)""/>
				<Annotation Term=""Core.Description"">
					<String>A person</String>
				</Annotation>
			</EntityType>
			<Function Name=""Older"" IsBound=""true"">
				<Parameter Name=""person"" Type=""Demo.Model.Person""/>
				<Parameter Name=""years"" Type=""Edm.Int32""/>
				<ReturnType Type=""Edm.Boolean""/>
			</Function>
			<Action Name=""Reset"">
				<Parameter Name=""color"" Type=""D.Color""/>
			</Action>
			<EntityContainer Name=""Container"">
				<EntitySet Name=""People"" EntityType=""Demo.Model.Person""/>
			</EntityContainer>
		</Schema>
	</edmx:DataServices>
</edmx:Edmx>";

		/// <summary>
		/// Parses the embedded document from a string, so the tests need no file.
		/// </summary>
		private static EdmType Read()
		{
			return new EdmType( XmlReader.Create( new StringReader( METADATA ) ) );
		}

		[Fact]
		public void ReadsMetadataTree()
		{
			var schema = Read();
			var person = schema.Search( "Person" );
			// Non-entity elements are found as Name@Type, and the plain name Older is expected to
			// find nothing.
			var older = schema.Search( "Older@Function" );

			Assert.Equal( "Schema", schema.Type );
			Assert.Equal( "Demo.Model", schema["Namespace"] );
			Assert.Equal( person, schema.FindName( "Person" ) );
			Assert.Single( schema.FindAll( "EntityType" ) );
			Assert.Equal( "Name", person.Key.Find( "PropertyRef" )["Name"] );
			// Key is held apart from the children, so Find does not see it. The five Contains
			// entries are Name, Age, Tags, Favourite and Friends, and the annotation sits under
			// Annotations.
			Assert.Null( person.Find( "Key" ) );
			Assert.Null( person.ReturnType );
			Assert.Equal( 5, person.Contains.Count );
			Assert.Empty( person.FindName( "Name" ).Contains );
			Assert.Equal( "Collection<Person>", person.FindName( "Friends" )["Type"] );
			Assert.Equal( "Color", schema.Search( "Person/Favourite" )["Type"] );
			Assert.Equal( "A person", person.Annotations[0].Find( "String" ).Text );
			Assert.Equal( "Edm.Boolean", older.ReturnType["Type"] );
			Assert.Equal( 2, older.Contains.Count );
			Assert.Null( schema.Search( "Older" ) );
			// The written element uses CRLF line ends, four-space indentation and the shortened
			// parameter type Person.
			Assert.Equal( "<Function Name=\"Older\" IsBound=\"true\">\r\n    <Parameter Name=\"person\" Type=\"Person\"/>\r\n    <Parameter Name=\"years\" Type=\"Edm.Int32\"/>\r\n" +
				"    <ReturnType Type=\"Edm.Boolean\"/>\r\n</Function>\r\n", older.ToString() );
		}

		[Fact]
		public void MapsTypesToText()
		{
			var schema = Read();
			// Enums must be registered before mapping, or Favourite at the end of this block would
			// not map as EnumType.
			foreach ( var type in schema.FindAll( "EnumType" ) )
				EdmxTypes.AddEnum( type );

			var age = new EdmxTypes( schema.Search( "Person/Age" ) );
			Assert.Equal( "Int32", age.ReturnedType );
			Assert.Equal( EdmxTypeEnum.EdmType, age.MemberType );
			var tags = new EdmxTypes( schema.Search( "Person/Tags" ) );
			// A collection of a primitive maps to EdmCollection with kind EdmSet, while a
			// collection of entities keeps Collection<Person> and kind EntitySet.
			Assert.Equal( "EdmCollection<String, EdmValue>", tags.ReturnedType );
			Assert.Equal( EdmxTypeEnum.EdmSet, tags.MemberType );
			var friends = new EdmxTypes( schema.Search( "Person/Friends" ) );
			Assert.Equal( "Collection<Person>", friends.ReturnedType );
			Assert.Equal( EdmxTypeEnum.EntitySet, friends.MemberType );
			var people = new EdmxTypes( schema.Search( "Container@EntityContainer" ).FindName( "People" ) );
			Assert.Equal( "EntitySet<Person>", people.ReturnedType );
			Assert.Equal( EdmxTypeEnum.EnumType, new EdmxTypes( schema.Search( "Person/Favourite" ) ).MemberType );

			var older = new EdmxTypes( schema.Search( "Older@Function" ) );
			// The bound function's first parameter, person, is the binding parameter and appears
			// in neither Args nor Pass. Pass starts with a comma and a space.
			Assert.Equal( "Int32 years", older.Args );
			Assert.Equal( ", new EdmArgument(\"years\", years)", older.Pass );
			Assert.Equal( "Boolean", older.ReturnedType );
			Assert.Equal( EdmxTypeEnum.EdmFunction, older.MemberType );
			var reset = new EdmxTypes( schema.Search( "Reset@Action" ) );
			Assert.Equal( "Color color", reset.Args );
			// An action with no ReturnType maps to void.
			Assert.Equal( "void", reset.ReturnedType );
			Assert.Equal( EdmxTypeEnum.Action, reset.MemberType );

			Assert.Equal( "EdmCollection<Int32, EdmValue>", EdmxTypes.NonEdm( "Collection<Edm.Int32>" ) );
			Assert.Equal( "Person", EdmxTypes.NonEdm( "Person" ) );
		}
	}
}
