/*
 * Replaces each of / : * ? " < > | in a name with an underscore; a two-character drive prefix such
 * as "C:" is set aside first and put back afterwards.
 */
using System;
namespace SolreVan
{
	internal class TUtilities: System.Object
	{
		public static string CleanupStringForIoAccess(string name)
		{
			string result = name;
			// A null name is returned unchanged.
			if(result == null) return result;
			if(name.Length > 1 && name[1] == ':')
			{
				result = name.Substring(2, name.Length - 2);
			}
			result = result.Replace('/','_'); 
			result = result.Replace(':','_');
			result = result.Replace('*','_'); 
			result = result.Replace('?','_'); 
			result = result.Replace('"','_'); 
			result = result.Replace('<','_'); 
			result = result.Replace('>','_'); 
			result = result.Replace('|','_');
			if(name.Length > 1 && name[1] == ':')
			{
				// Example: "C:a?b" is cut to "a?b", becomes "a_b", and returns as "C:a_b".
				result = name.Substring(0,2) + result;
			}
			return result;
		}
	}
}
