/*
 * Models logins. LoginInformation ties a user name to a person ID. LoginAndPasswordInformation
 * keeps a password in memory only and stores a salted PBKDF2 hash of it.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net;
using System.Security;
using System.Security.Cryptography;

namespace Telrovik.DataModels.Staff
{
	public class LoginInformation
	{
		public int Id { get; set; }
		public string Username { get; set; }
		public int PersonId { get; set; }
	}

	/// <summary>
	/// A login with a password, stored only as "salt:hash" (PBKDF2, base64); no password gives no hash.
	/// </summary>
	public class LoginAndPasswordInformation : LoginInformation
	{
		private SecureString password;

		/// <summary>
		/// The password itself is never a column; only PasswordHash reaches the database.
		/// </summary>
		[NotMapped]
		public SecureString Password
		{
			get => password;
			set
			{
				password = value;
				// NetworkCredential turns the SecureString into a plain string for hashing.
				// Setting null also clears the hash.
				PasswordHash = value == null ? null : Hash(new NetworkCredential(string.Empty, value).Password);
			}
		}

		public string PasswordHash { get; private set; }

		private static string Hash(string text)
		{
			// A fresh salt on every set gives a new PasswordHash even for the same password. A
			// check must split at ':' and derive the hash again with the stored salt.
			var salt = RandomNumberGenerator.GetBytes(16);
			var hash = Rfc2898DeriveBytes.Pbkdf2(text, salt, 100000, HashAlgorithmName.SHA256, 32);
			return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
		}
	}
}
