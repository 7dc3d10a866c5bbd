/*
 * Four static string-to-int dictionaries, created empty when the type initializes and shared by
 * all code in the process.
 */
using System.Collections.Generic;

using System.Windows.Forms;




internal class  AsciiTables
{
	internal static Dictionary<string, int> Table1=new Dictionary<string, int>();
	internal static Dictionary<string, int> Table2=new Dictionary<string, int>();
	internal static Dictionary<string, int> Table3=new Dictionary<string, int>();
	internal static Dictionary<string, int> Table4=new Dictionary<string, int>();
}
