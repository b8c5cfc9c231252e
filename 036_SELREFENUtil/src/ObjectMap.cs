/*
 * Process-wide registry from names to objects, with every access locked on the dictionary. Add
 * overwrites an object already stored under the name; Lookup logs, then rethrows, when the name is
 * missing.
 */
using System.Collections.Generic;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util {
  public static class ObjectMap {
    private static Dictionary<string, object> map = new Dictionary<string,object>();

    public static void Add( string name, object o ) {
      lock( map ) {
        map[ name ] = o;
      }
    }

    public static object Lookup( string name ) {
      lock( map ) {
        try {
          return map[ name ];
        }
        catch( KeyNotFoundException e ) {
          Log.Error( "Exception: {0} looking for key {1}", e.ToString(), name );
          throw;
        }
      } 
    }

  }
}
