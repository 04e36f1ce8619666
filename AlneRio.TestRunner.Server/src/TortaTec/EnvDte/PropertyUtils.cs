/*
 * Reads, dumps, snapshots and writes back EnvDTE Properties; SaveProperties and LoadProperties
 * exchange a name-to-value dictionary, and GetProperty turns any lookup failure into null.
 */
using System;
using System.Collections;
using System.Diagnostics;
using EnvDTE;

namespace TortaTec.EnvDte
{
    /// <summary>
    /// Property manipulation utils for use with EnvDTEProjectUtil
    /// </summary>
    internal static class PropertyUtils
    {
        /// <summary>
        /// A missing property gives null, but a present value that is not a string makes the cast
        /// throw.
        /// </summary>
        public static string GetPropertyString( Properties properties, string name )
        {
            Property property = GetProperty( properties, name );
            if ( property == null )
                return null;
            return (string)property.Value;
        }

        /// <summary>
        /// Any exception from Item, not only a missing name, becomes null.
        /// </summary>
        public static Property GetProperty( Properties properties, string name )
        {
            try
            {
                return properties.Item( name );
            }
            catch ( Exception )
            { 
                return null;
            }
        }

        public static void DumpProperties( Properties properties )
        {
            foreach ( Property property in properties )
            {
                Debug.WriteLine( property.Name + " = " + property.Value );
            }
        }

        public static IDictionary SaveProperties( Properties properties )
        {
            IDictionary dictionary = new Hashtable();
            foreach ( Property property in properties )
            {
                dictionary[ property.Name ] = property.Value;
            }
            return dictionary;
        }

        /// <summary>
        /// Writes entries in the dictionary's key order; a key that Item cannot resolve throws and
        /// leaves the remaining keys unwritten.
        /// </summary>
        public static void LoadProperties( Properties properties, IDictionary dictionary )
        {
            foreach ( object key in dictionary.Keys )
            {
                properties.Item( key ).Value = dictionary[ key ];
            }
        }
    }
}
