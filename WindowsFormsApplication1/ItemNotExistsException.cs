/*
 * Exception with only a parameterless constructor, adding no message or data.
 */
using System;

namespace WindowsFormsApplication1
{
	public class ItemNotExistsException : Exception
	{
		public ItemNotExistsException()
		{
		}
	}
}
