/*
 * Writes an object to a test listener, choosing the format by runtime type: "null", a quoted
 * string, numbered items of an enumerable, a Type with its instance and static members, ToString
 * for other value types, and otherwise a reflective dump of declared instance properties and
 * fields for each level of the inheritance chain. Each Write call uses a new instance, so the
 * indent state starts at zero. Members that throw when read are written as a message rather than
 * stopping the dump.
 */
using System;
using System.Reflection;
using System.Collections;
using AlneRio.Framework;

namespace AlneRio.NetCore
{
	/// <summary>
	/// Writes an object and its details in verbose format. This is useful
	/// when you don't have a quick ToString() for an object.
	/// </summary>
	public class VerboseWriter
	{
		/// <summary>
		/// Writes the specified object in verbose format.
		/// This means it'll introspect and list all properties and fields.
		/// </summary>
		/// <param name="testListener">TestListener to write to</param>
		/// <param name="category">Category to write</param>
		/// <param name="ob">The object to write</param>
		public static void Write(ITestListener testListener, Category category, object ob)
		{
			// A new instance per call keeps IndentLevel from leaking between calls.
			new VerboseWriter( testListener, category ).write( ob );
		}

		#region Fields & Properties

		private ITestListener testListener;
		private Category category;

		#region IndentLevel

		/// <summary>
		/// Each level adds IndentSize spaces before a line; for example, level 2 with size 2 gives
		/// 4 spaces.
		/// </summary>
		private int IndentLevel = 0;

		#endregion

		#region IndentSize

		private int IndentSize = 2;

		#endregion

		#region NeedIndent

		private bool NeedIndent = true;

		#endregion 

		#endregion

		private VerboseWriter(ITestListener testListener, Category category)
		{
			this.testListener = testListener;
			this.category = category;
		}

		/// <summary>
		/// Writes an object out in verbose format
		/// </summary>
		/// <param name="ob">The object to write</param>
		private void write(object ob)
		{			
			try
			{
				// String is tested before IEnumerable because a string is enumerable and would
				// otherwise be listed character by character.
				if ( ob == null )
				{
					writeLine( "null" );
				}
				else if ( ob is string )
				{
					writeLine( "\"" + ob.ToString() + "\"" );
				}
				else if ( ob is IEnumerable )
				{
					writeEnumerable( ob as IEnumerable );
				}
				else if ( ob is Type )
				{
					writeType( ob as Type );
				}
				else if ( ob is ValueType )
				{
					writeLine( ob.ToString() );
				}
				else
				{
					writeComplex( ob );
				}
			}
			catch (Exception e)
			{
				// Any failure not handled per member ends the dump with the exception text as one
				// more line.
				writeLine("Exception: " + e);
			}
		}

		private void writeLine(string text)
		{
			if ( NeedIndent )
			{
				// Builds the padding as spaces, for example IndentLevel 1 with IndentSize 2 gives
				// two spaces.
				text = string.Empty.PadRight(IndentLevel*IndentSize) + text;
			}

			testListener.WriteLine(text, category);
		}

		private void writeEnumerable(IEnumerable enumerable)
		{
			int i = 0;
			foreach ( var item in enumerable )
			{
				// Items are not expanded; each is turned into text by concatenation, so a null
				// item prints as an empty value. An empty sequence writes nothing.
				writeLine("[" + i + "]: " + item);
				i++;
			}
		}

		private void writeComplex(object ob)
		{
			var type = ob.GetType();
			writeComplex(type, ob);
		}

		private void writeComplex(Type type, object ob)
		{
			writeComplexTypeInfo(type.GetTypeInfo(), ob);
		}

		private void writeComplexTypeInfo(TypeInfo type, object ob)
		{
			// The base chain is walked first, one indent deeper per level. For B deriving from A,
			// the output is "{B}", "  {A}", "    {System.Object}", then A's members at two spaces,
			// then B's members with no indent.
			writeLine("{" + type.FullName + "}");
			var baseType = type.BaseType;
			if (baseType != null)
			{
				IndentLevel++;
				writeComplex(baseType, ob);
				IndentLevel--;
			}
			// Only instance members that this level declares are listed; statics appear only when a
			// Type itself is written.
			writePropertiesTypeInfo( type, BindingFlags.Instance | BindingFlags.DeclaredOnly, ob );
			writeFieldsTypeInfo( type, BindingFlags.Instance | BindingFlags.DeclaredOnly, ob );
		}

		private void writeType(Type type)
		{
			writeLine("{" + type.FullName + "}");
			// These calls read instance members of the Type object itself. The static members that
			// follow use a null target, since statics need no instance.
			writeProperties( typeof( Type ), BindingFlags.Instance, type );
			writeFields( typeof( Type ), BindingFlags.Instance, type );
			
			writeLine( "[Statics]" );
			IndentLevel++;
			
			writeProperties( type, BindingFlags.Static, null );
			writeFields( type, BindingFlags.Static, null );

			IndentLevel--;
		}
	
		private void writeFields(Type type, BindingFlags bindingFlags, object ob)
		{
			writeFieldsTypeInfo(type.GetTypeInfo(), bindingFlags, ob);
		}

		private void writeFieldsTypeInfo(TypeInfo type, BindingFlags bindingFlags, object ob)
		{
			var fields = type.GetFields( bindingFlags | BindingFlags.Public );
			var non_public_fields = type.GetFields( bindingFlags | BindingFlags.NonPublic );
			// The "[Fields]" header appears only when the type declares at least one matching
			// field.
			if ( fields.Length != 0 || non_public_fields.Length != 0 )
			{
				writeLine( "[Fields]" );
			
				// A "+" prefix marks public members and "-" marks non-public ones.
				writeFields( fields, ob, "+" );
				writeFields( non_public_fields, ob, "-" );
			}
		}

		private void writeFields(FieldInfo[] fields, object ob, string prefix="")
		{
			foreach ( var field in fields )
			{
				try
				{
					var val = field.GetValue( ob );
					writeNameValue( prefix + field.Name, val );
				}
				catch (Exception e)
				{
					// A field that cannot be read is reported on its own line, so the remaining
					// fields are still written.
					writeLine( prefix + field.Name + ": " + e.GetType() + ": " + e.Message );
				}
			}
		}

		private void writeProperties(Type type, BindingFlags bindingFlags, object ob)
		{
			writePropertiesTypeInfo(type.GetTypeInfo(), bindingFlags, ob);
		}

		private void writePropertiesTypeInfo(TypeInfo type, BindingFlags bindingFlags, object ob)
		{
			var properties = type.GetProperties( bindingFlags | BindingFlags.Public );
			var non_public_properties = type.GetProperties( bindingFlags | BindingFlags.NonPublic );
			if ( properties.Length != 0 || non_public_properties.Length != 0 )
			{
				writeLine( "[Properties]" );
			
				writeProperties( type.GetProperties( bindingFlags | BindingFlags.Public ), ob, "+" );
				writeProperties( non_public_properties, ob, "-" );
			}
		}

		private void writeProperties(PropertyInfo[] properties, object ob, string prefix="")
		{
			foreach ( var property in properties )
			{
				try
				{
					// Indexed properties cannot be read without arguments, so only their parameters
					// are printed.
					if ( property.GetIndexParameters().Length == 0 )
					{
						var val = property.GetValue( ob, null );
						writeNameValue( prefix + property.Name, val );
					}
					else
					{
						writeLine( prefix + property.Name + ": " + string.Join<ParameterInfo>( ", ", property.GetIndexParameters() ) );
					}
				}
				catch (TargetInvocationException e)
				{
					// A getter's exception arrives wrapped, so the inner exception's message is
					// shown instead of the wrapper's.
					if (e.InnerException != null)
					{
						var innerException = e.InnerException;
						writeLine(prefix + property.Name + ": " + innerException.Message);
					}
					else
					{
						writeLine( prefix + property.Name + ": " + e.GetType() + ": " + e.Message );
					}
				}
				catch (Exception e)
				{
					writeLine( prefix + property.Name + ": " + e.GetType() + ": " + e.Message );
				}
			}
		}

		private void writeNameValue(string name, object val)
		{
			writeLine(name + ": " + valueString(val));
		}

		private string valueString(object val)
		{
			// Null values print as "null" rather than as an empty string.
			if (val == null) return "null";

			return val.ToString();
		}
	}

	
}
