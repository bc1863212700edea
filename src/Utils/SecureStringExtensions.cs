using System.Security;

namespace Telrovik.Utils
{
	public static class SecureStringExtensions
	{
		/// <summary>
		/// Appends every character of the text to the secure string.
		/// </summary>
		public static SecureString SetString(this SecureString secureString, string text)
		{
			foreach (var c in text)
			{
				secureString.AppendChar(c);
			}
			return secureString;
		}
	}
}
