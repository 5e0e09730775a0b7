/*
 * Tests EdmValue reading Element trees built by hand, the way a client's parsed response would
 * look, and EdmArgument writing an operation's JSON body. The Person and Response helpers build
 * small objects, and each test then checks navigation, counts, typed conversions or the written
 * text against literal expectations.
 */
using Edm;

using JSON;

using System;
using System.Collections.Generic;
using System.Globalization;

using Xunit;

namespace Tests
{
	public class EdmTests
	{
		private enum Color { Red, Green }

		/// <summary>
		/// Name is added before Age, and the order of Properties and of enumeration asserted later
		/// follows this insertion order.
		/// </summary>
		private static Element Person( string name, int age )
		{
			var person = new Element( ElementTypeEnum.Properties );
			person.Properties["Name"] = new Element( name );
			person.Properties["Age"] = new Element( age );
			return person;
		}

		private static Element Response( string key, Element value )
		{
			var response = new Element( ElementTypeEnum.Properties );
			response.Properties[key] = value;
			return response;
		}

		[Fact]
		public void ReadsCollectionResponse()
		{
			var members = new Element( ElementTypeEnum.Members );
			members.Members.Add( Person( "alice", 30 ) );
			members.Members.Add( Person( "bob", 40 ) );
			// The context is percent-encoded here, and the assertion below expects ODataContext to
			// hold the decoded $metadata form.
			var response = Response( "@odata.context", new Element( "http://host/svc/%24metadata#People" ) );
			response.Properties["@odata.count"] = new Element( 2 );
			response.Properties["value"] = members;

			var value = new EdmValue( response );

			Assert.Equal( "http://host/svc/$metadata#People", value.ODataContext );
			Assert.Equal( 2, value.ODataCount );
			Assert.True( value.HasContent );
			Assert.Equal( 2, value.Count );
			// Collection members are labeled with the parenthesized name, so the first member
			// reads ('alice').
			Assert.Equal( "('alice')", value[0].ODataContext );
			Assert.Equal( "('bob')", value[1].ODataContext );
		}

		[Fact]
		public void ReadsSingleEntityAndNullValue()
		{
			var entity = Person( "x", 1 );
			entity.Properties["@odata.context"] = new Element( "http://host/svc/$metadata#People('x')/$entity" );
			// The entity-set name is expected from the context path, with the key segment and the
			// /$entity suffix left off.
			Assert.Equal( "People", new EdmValue( entity ).ODataType );

			var members = new Element( ElementTypeEnum.Members );
			members.Members.Add( new Element( ElementTypeEnum.Null ) );
			// A value array whose only member is null counts as no content with a count of 0, just
			// like the empty Friends array below.
			var empty = new EdmValue( Response( "value", members ) );
			Assert.False( empty.HasContent );
			Assert.Equal( 0, empty.ODataCount );
			var none = new EdmValue( Response( "Friends", new Element( ElementTypeEnum.Members ) ) )["Friends"];
			Assert.False( none.HasContent );
			Assert.Equal( 0, none.ODataCount );
		}

		[Fact]
		public void NavigatesPropertiesAndMembers()
		{
			var entity = Person( "alice", 30 );
			entity.Properties["Friend"] = new Element( ElementTypeEnum.Null );
			var friends = new Element( ElementTypeEnum.Members );
			friends.Members.Add( Person( "bob", 40 ) );
			entity.Properties["Friends"] = friends;

			var value = new EdmValue( entity );

			Assert.Equal( new[] { "Name", "Age", "Friend", "Friends" }, value.Properties );
			var labels = new List<string>();
			foreach ( var member in value )
				labels.Add( member.ODataContext );
			// Enumerating an entity yields one member per property, labeled by property name in
			// insertion order.
			Assert.Equal( new[] { "('Name')", "('Age')", "('Friend')", "('Friends')" }, labels );
			Assert.Equal( 40, value["Friends"][0]["Age"].Int32 );
			Assert.Equal( 1, value["Friends"].ODataCount );
			string name;
			Assert.True( value.TryGetValue( "Name", out name ) );
			Assert.Equal( "alice", name );
			Assert.False( value.TryGetValue( "Other", out name ) );
			// A property holding JSON null is present but not loaded, while an absent name gives
			// null from the indexer and false from TryGetValue.
			Assert.False( value.IsLoaded( "Friend" ) );
			Assert.True( value.IsLoaded( "Age" ) );
			Assert.True( value["Friend"].IsNull );
			Assert.Null( value["Other"] );
		}

		[Fact]
		public void ReadsTypedValues()
		{
			var entity = Response( "Count", new Element( 7 ) );
			entity.Properties["Ratio"] = new Element( 1.5 );
			entity.Properties["Active"] = new Element( true );
			entity.Properties["Id"] = new Element( "0f8fad5b-d9cb-469f-a165-70867728950e" );
			entity.Properties["When"] = new Element( "2020-01-02T03:04:05Z" );
			entity.Properties["Color"] = new Element( "Green" );
			entity.Properties["Span"] = new Element( "PT1H30M" );
			// Text that parses as none of the target types makes each accessor fall back: 0,
			// DateTime.MinValue, the first enum member Red and TimeSpan.Zero.
			entity.Properties["Bad"] = new Element( "abc" );
			var value = new EdmValue( entity );

			Assert.Equal( 7, value["Count"].Int32 );
			Assert.Equal( 1.5, value["Ratio"].Double );
			Assert.True( value["Active"].Boolean );
			Assert.Equal( new Guid( "0f8fad5b-d9cb-469f-a165-70867728950e" ), value["Id"].Guid );
			Assert.Equal( new DateTime( 2020, 1, 2, 3, 4, 5 ), value["When"].DateTimeOffset );
			Assert.Equal( new TimeSpan( 1, 30, 0 ), value["Span"].Duration );
			Assert.Equal( Color.Green, value["Color"].EnumParse<Color>() );
			Assert.Equal( 0, value["Bad"].Int32 );
			Assert.Equal( DateTime.MinValue, value["Bad"].DateTimeOffset );
			Assert.Equal( Color.Red, value["Bad"].EnumParse<Color>() );
			Assert.Equal( TimeSpan.Zero, value["Bad"].Duration );
			var culture = CultureInfo.CurrentCulture;
			// German culture uses a comma as its decimal separator, so these asserts show that the
			// invariant-culture text 1.5 is still read as one and a half; the finally block
			// restores the culture for later tests.
			CultureInfo.CurrentCulture = new CultureInfo( "de-DE" );
			try
			{
				Assert.Equal( 1.5, value["Ratio"].Double );
				Assert.Equal( 1.5m, value["Ratio"].Decimal );
				Assert.Equal( 1.5f, value["Ratio"].Single );
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}

			// The static EdmValueFactory converters are expected to give the same results as the
			// matching accessors.
			Assert.Equal( 7, EdmValueFactory.Int32.Create( value["Count"] ) );
			Assert.Equal( 1.5, EdmValueFactory.Double.Create( value["Ratio"] ) );
			Assert.True( EdmValueFactory.Boolean.Create( value["Active"] ) );
			Assert.Equal( new DateTime( 2020, 1, 2, 3, 4, 5 ), EdmValueFactory.DateTime.Create( value["When"] ) );
		}

		[Fact]
		public void WritesArgumentBody()
		{
			var people = new Element( ElementTypeEnum.Members );
			people.Members.Add( Person( "bob", 40 ) );
			people.Members.Add( new Element( ElementTypeEnum.Null ) );
			var body = new EdmArgument(
				new EdmArgument( "name", "say \"hi\"" ),
				new EdmArgument( "count", 2 ),
				new EdmArgument( "active", false ),
				new EdmArgument( "ratio", 1.5 ),
				new EdmArgument( "person", new EdmValue( Person( "alice", 30 ) ) ),
				new EdmArgument( "people", new EdmValue( Response( "value", people ) ) ),
				new EdmArgument( "when", new DateTime( 2020, 1, 2, 3, 4, 5, DateTimeKind.Utc ) ),
				new EdmArgument( "span", new TimeSpan( 1, 30, 0 ) ),
				new EdmArgument( "color", Color.Green ),
				new EdmArgument( "price", 1.5m ) );

			Assert.Equal( "{\"name\":\"say \\u0022hi\\u0022\",\"count\":2,\"active\":false,\"ratio\":1.5,\"person\":{\"Name\":\"alice\",\"Age\":30}," +
				"\"people\":[{\"Name\":\"bob\",\"Age\":40},null]," +
				"\"when\":\"2020-01-02T03:04:05Z\",\"span\":\"PT1H30M\",\"color\":\"Green\",\"price\":\"1.5\"}", body.ToString() );
		}
	}
}
