/*
 * Loads an OData CSDL schema from XML into a tree of EdmType nodes and works out the C# type text
 * for generated members. The root EdmType seeks the first Schema element, and each node records
 * its element name, cleaned attributes and text, then reads its child elements recursively,
 * sorting them into the Key or ReturnType slot, annotations or ordinary children. As each named
 * node is read, the root indexes it for Search. EdmxTypes then takes an operation, set or property
 * node and derives its return type text and kind, plus parameter and argument-passing text for
 * operations, using EdmValue's property names for Edm primitives and the names registered through
 * AddEnum for enums.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Edmx
{
	public class EdmType
	{
		private class TypeMatch
		{
			private string Type;
			public TypeMatch( string type ) { Type = type; }
			public bool IsMatch( EdmType type ) { return type.Type == Type; }
		}
		private class NameMatch
		{
			private string Name;
			public NameMatch( string name ) { Name = name; }
			public bool IsMatch( EdmType type ) { return type["Name"] == Name; }
		}

		private EdmType Singleton;
		private string m_Namespace,
			m_Alias;
		private Dictionary<string, EdmType> Lookup;

		public EdmType Parent { get; private set; }
		public EdmType Schema { get; private set; }
		public List<EdmType> Annotations { get; private set; } = new List<EdmType>();
		public List<EdmType> Contains { get; private set; } = new List<EdmType>();
		public Dictionary<string, string> Values { get; private set; } = new Dictionary<string, string>();
		public string Type { get; private set; }
		public string Text { get; private set; }

		/// <summary>
		/// With no parent this node is the schema root: it owns the lookup table and first moves
		/// the reader to the Schema element. Each node leaves the reader on its own end tag, or
		/// past a self-closing tag, and the parent loop's default branch steps over that end tag.
		/// </summary>
		public EdmType( XmlReader reader, EdmType parent = null )
		{
			Parent = parent;
			if ( parent == null )
			{
				Schema = this;
				Lookup = new Dictionary<string, EdmType>();
				reader.ReadToDescendant( "Schema" );
			}
			else
				Schema = parent.Schema;

			Type = reader.LocalName;
			// False for a self-closing element such as <Property/>, which has no content or end tag.
			var hasEndTag = !reader.IsEmptyElement;
			// Child nodes sit one level deeper; the loop below stops at the first node above that
			// level, which is this element's end tag.
			var depth = reader.Depth + 1;
			if ( reader.HasAttributes && reader.MoveToFirstAttribute() )
			{
				Values[reader.LocalName] = CleanType( reader.Value );
				while ( reader.MoveToNextAttribute() )
					Values[reader.LocalName] = CleanType( reader.Value );
			}

			// Namespace and alias are kept with a trailing dot so CleanName can strip qualified
			// prefixes; they are read after the root's own attributes were cleaned, so only
			// descendants lose them. Each child is indexed before its own children are read.
			if ( parent == null )
			{
				string value;
				if ( Values.TryGetValue( "Namespace", out value ) )
					m_Namespace = value + ".";
				if ( Values.TryGetValue( "Alias", out value ) )
					m_Alias = value + ".";
			}
			else
				Schema.Index( this );

			// Moves off the start tag, or past a self-closing element, before reading content.
			reader.Read();
			if ( hasEndTag )
			{
				while ( depth <= reader.Depth && !reader.EOF )
				{
					switch ( reader.NodeType )
					{
					case XmlNodeType.Text:
						Text += reader.Value;
						reader.Read();
						break;
					case XmlNodeType.Element:
						// The recursive call consumes the child's whole subtree. Key and
						// ReturnType share one slot, so a later one of either replaces the
						// earlier.
						var child = new EdmType( reader, this );
						switch ( child.Type )
						{
						case "ReturnType":
						case "Key":
							Singleton = child;
							break;
						case "Annotation":
							Annotations.Add( child );
							break;
						default:
							Contains.Add( child );
							break;
						}
						break;
					default:
						reader.Read();
						break;
					}
				}
			}
		}

		/// <summary>
		/// Cleans through the root node so every value is stripped of the schema's namespace and
		/// alias.
		/// </summary>
		private string CleanType( string name )
		{
			if ( name != null )
				name = Schema != null ? Schema.CleanName( name ) : CleanName( name );
			return name;
		}
		/// <summary>
		/// Turns CSDL collection syntax into generic-style text and drops every occurrence of the
		/// namespace and alias prefixes: with namespace NS, Collection(NS.Person) becomes
		/// Collection&lt;Person&gt;.
		/// </summary>
		private string CleanName( string name )
		{
			name = name.Replace( '(', '<' ).Replace( ')', '>' );
			if ( m_Namespace != null )
				name = name.Replace( m_Namespace, string.Empty );
			if ( m_Alias != null )
				name = name.Replace( m_Alias, string.Empty );
			return name.Trim();
		}

		public string this[string key]
		{
			get
			{
				string value;
				Values.TryGetValue( key, out value );
				return value;
			}
		}

		/// <summary>
		/// Gives the shared slot only when it holds the requested element kind, so Key is null on a
		/// node whose slot holds a ReturnType.
		/// </summary>
		private EdmType SingletonNode( string type ) { return Singleton == null || Singleton.Type != type ? null : Singleton; }
		/// <summary>
		/// gets *the* Key
		/// </summary>
		public EdmType Key { get { return SingletonNode( "Key" ); } }
		/// <summary>
		/// gets *the* ReturnType
		/// </summary>
		public EdmType ReturnType { get { return SingletonNode( "ReturnType" ); } }

		/// <summary>
		/// Gets a specific child node by its Type
		/// </summary>
		/// <param name="type">The element name to match</param>
		/// <returns>child node</returns>
		public EdmType Find( string type )
		{
			// First direct child in document order with that element name, or null; like FindAll
			// and FindName, it does not see Key, ReturnType or annotations.
			return Contains.Find( new TypeMatch( type ).IsMatch );
		}

		/// <summary>
		/// Gets a collection of child nodes by their element name
		/// </summary>
		/// <param name="type">The element name to match</param>
		/// <returns>Collection of child elements</returns>
		public List<EdmType> FindAll( string type )
		{
			return Contains.FindAll( new TypeMatch( type ).IsMatch );
		}

		public EdmType FindName( string name )
		{
			return Contains.Find( new NameMatch( name ).IsMatch );
		}

		/// <summary>
		/// Searches the whole schema through the root's table, using the keys Index builds: a type
		/// by its name, any other top-level element as Name@Element, and a type's member as
		/// Type/Member. Returns null when absent.
		/// </summary>
		public EdmType Search( string path )
		{
			EdmType value;
			Schema.Lookup.TryGetValue( path, out value );
			return value;
		}

		/// <summary>
		/// Writes the node as indented XML-like text with cleaned attribute values, self-closing
		/// when it has no content; children follow in the order annotations, Key, ordinary
		/// children, ReturnType.
		/// </summary>
		private void Write( StringBuilder sb, string indent )
		{
			sb.AppendFormat( "{1}<{0}", Type, indent );
			foreach ( var value in Values )
				sb.AppendFormat( " {0}=\"{1}\"", value.Key, value.Value );
			if ( Singleton == null && string.IsNullOrEmpty( Text ) && Contains.Count == 0 && Annotations.Count == 0 )
				sb.AppendFormat( "/>\r\n" );
			else
			{
				sb.AppendFormat( ">{0}\r\n", Text );
				foreach ( var annotation in Annotations )
					annotation.Write( sb, indent + "    " );
				if ( Key != null && Singleton != null )
					Singleton.Write( sb, indent + "    " );
				foreach ( var node in Contains )
					node.Write( sb, indent + "    " );
				if ( ReturnType != null && Singleton != null )
					Singleton.Write( sb, indent + "    " );
				sb.AppendFormat( "{1}</{0}>\r\n", Type, indent );
			}
		}

		/// <summary>
		/// A textual representation of the node
		/// </summary>
		/// <returns>An XML string with published values</returns>
		public override string ToString()
		{
			var sb = new StringBuilder();
			Write( sb, string.Empty );
			return sb.ToString();
		}

		/// <summary>
		/// Direct schema children whose element name contains Type go in through Add, so two such
		/// names that are the same throw; other direct children are keyed Name@Element and
		/// overwrite, so among same-named operations the last read wins. Members of a type are
		/// keyed Type/Member, and nodes nested under anything else are not indexed.
		/// </summary>
		private void Index( EdmType type )
		{
			var name = type["Name"];
			if ( name != null )
				if ( type.Parent == this )
				{
					if ( type.Type.Contains( "Type" ) )
						Lookup.Add( name, type );
					else
						Lookup[name + "@" + type.Type] = type;
				}
				else if ( type.Parent.Type.Contains( "Type" ) )
				{
					var parent = type.Parent["Name"];
					if ( !string.IsNullOrEmpty( parent ) )
						Lookup.Add( parent + "/" + name, type );
				}
		}
	}

	public enum EdmxTypeEnum
	{
		EntityType,
		EdmType,
		EnumType,
		EntitySet,
		EdmSet,
		Action,
		EdmFunction
	}

	public class EdmxTypes
	{
		/// <summary>
		/// Maps each EdmValue property name to its CLR type name, so Duration maps to TimeSpan and
		/// DateTimeOffset to DateTime.
		/// </summary>
		private static Dictionary<string, string> Edm;
		/// <summary>
		/// Enum names registered through AddEnum; they must be added before the EdmxTypes that use
		/// them are built, or those types are classed as entity types.
		/// </summary>
		private static HashSet<string> Enums;
		public string ReturnedType { get; private set; }
		public string EdmType { get; private set; }
		public string ContainedType { get; private set; }
		public string Args { get; private set; }
		public string Pass { get; private set; }
		public EdmxTypeEnum MemberType { get; private set; }

		static EdmxTypes()
		{
			Edm = new Dictionary<string, string>();
			Enums = new HashSet<string>();
			foreach ( var member in typeof( global::Edm.EdmValue ).GetProperties() )
				Edm[member.Name] = member.PropertyType.Name;
		}

		public static void AddEnum( EdmType type )
		{
			Enums.Add( type["Name"] );
		}

		/// <summary>
		/// A null node stands for no return type. Operations build their argument text first, and
		/// functions returning a single primitive become EdmFunction. An element with an EntityType
		/// attribute becomes EntitySet&lt;T&gt;, one with a Type attribute is split on angle
		/// brackets, and anything else falls back to Object.
		/// </summary>
		public EdmxTypes( EdmType type )
		{
			if ( type == null )
			{
				ReturnedType = "void";
				MemberType = EdmxTypeEnum.Action;
				return;
			}
			if ( type.Type == "Function" || type.Type == "Action" )
			{
				AddArgs( type );
				if ( type.ReturnType == null )
				{
					ReturnedType = "void";
					MemberType = EdmxTypeEnum.Action;
					return;
				}
				Initialize( type.ReturnType["Type"].Split( '<', '>' ) );
				if ( MemberType == EdmxTypeEnum.EdmType )
					MemberType = EdmxTypeEnum.EdmFunction;
			}
			else
				if ( type["EntityType"] != null )
				Initialize( "EntitySet", type["EntityType"] );
			else
					if ( type["Type"] != null )
				Initialize( type["Type"].Split( '<', '>' ) );
			else
				Initialize( "Object" );
		}

		/// <summary>
		/// Splitting Collection&lt;Person&gt; gives Collection, Person and an empty string, so more
		/// than one part means a collection: Edm.String inside gives ContainedType String and
		/// EdmCollection&lt;String, EdmValue&gt;, any other name gives Collection&lt;Person&gt;. A
		/// single Edm name maps through the EdmValue table, and names not found there, such as
		/// Edm.Stream, become String.
		/// </summary>
		private void Initialize( params string[] args )
		{
			if ( 1 < args.Length )
			{
				if ( args[1].StartsWith( "Edm." ) )
				{
					MemberType = EdmxTypeEnum.EdmSet;
					ContainedType = args[1].Substring( 4 );
					ReturnedType = string.Format( "EdmCollection<{0}, EdmValue>", ContainedType );
				}
				else
				{
					MemberType = EdmxTypeEnum.EntitySet;
					ContainedType = args[1];
					ReturnedType = string.Format( "{0}<{1}>", args[0], args[1] );
				}
			}
			else
				if ( args[0].StartsWith( "Edm." ) )
			{
				MemberType = EdmxTypeEnum.EdmType;
				EdmType = args[0].Substring( 4 );
				string result;
				if ( Edm.TryGetValue( EdmType, out result ) )
					ReturnedType = result; else
					ReturnedType = EdmType = "String";
			}
			else
			{
				MemberType = Enums.Contains( args[0] ) ? EdmxTypeEnum.EnumType : EdmxTypeEnum.EntityType;
				ReturnedType = args[0];
			}
		}

		/// <summary>
		/// A bound operation's first child is its binding parameter and is skipped. One parameter
		/// count of type Edm.Int32 gives Args Int32 count and Pass , new EdmArgument("count",
		/// count); each pass starts with a comma so it can follow earlier arguments in a call.
		/// </summary>
		private void AddArgs( EdmType type )
		{
			var parameters = new List<string>();
			var passes = new List<string>();
			var skipBindingParameter = "true" == type["IsBound"];
			foreach ( var node in type.Contains )
				if ( skipBindingParameter )
					skipBindingParameter = false;
				else
				{
					parameters.Add( string.Format( "{0} {1}", NonEdm( node["Type"] ), node["Name"] ) );
					passes.Add( string.Format( ", new EdmArgument(\"{0}\", {0})", node["Name"] ) );
				}
			Args = string.Join( ", ", parameters );
			Pass = string.Join( "", passes );
		}

		private EdmxTypes( string type )
		{
			Initialize( type.Split( '<', '>' ) );
		}

		/// <summary>
		/// Gives the C# type text for a parameter type: Edm primitives and collections map as in
		/// Initialize, while enum and entity names come back as written.
		/// </summary>
		public static string NonEdm( string type )
		{
			var result = new EdmxTypes( type );
			switch ( result.MemberType )
			{
			case EdmxTypeEnum.EdmType:
			case EdmxTypeEnum.EntitySet:
			case EdmxTypeEnum.EdmSet:
				return result.ReturnedType;
			}
			return type;
		}
	}
}
