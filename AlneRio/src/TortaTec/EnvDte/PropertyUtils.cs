/*
 * Reads and writes EnvDTE property collections by name. GetProperty turns any lookup failure into
 * null, while SaveProperties and LoadProperties copy every value into a Hashtable keyed by name
 * and write it back.
 */
using System;
using EnvDTE;
using System.Diagnostics;
using System.Collections;

namespace TortaTec.EnvDte
{

	/// <summary>
	/// Utility methods for accessing property values.
	/// </summary>
	internal static class PropertyUtils
	{
		public static string GetPropertyString( Properties properties, string name )
		{
			Property p = GetProperty( properties, name );
			if( p==null ) return null;
			// The value is cast, not converted, so a property holding a non-null value that is not
			// a string throws here.
			return (string)p.Value;
		}
		public static Property GetProperty( Properties properties, string name )
		{
			try
			{
				return properties.Item(name);
			}
			catch( Exception )
			{
				return null;
			}
		}

		public static void DumpProperties( Properties properties )
		{
			foreach( Property p in properties )
			{
				Debug.WriteLine( p.Name +  " = " + p.Value );
			}
		}

		public static IDictionary SaveProperties( Properties properties )
		{
			IDictionary retval = new Hashtable();
			foreach( Property p in properties )
			{
				retval[p.Name]=p.Value;
			}
			return retval;
		}

		public static void LoadProperties( Properties properties, IDictionary dictionary )
		{
			foreach( object key in dictionary.Keys )
			{
				// Unlike GetProperty, failures are not caught: a failed lookup or assignment
				// throws and stops the remaining writes.
				properties.Item(key).Value = dictionary[key];
			}
		}

	}
}
