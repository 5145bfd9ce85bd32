/*
 * Checks a user name and password against the UserPRM table of the database named in the
 * credentials. The password is hashed the same way as the stored value, and the query matches name
 * and hash together, so a wrong name and a wrong password both find no row and give false. On a
 * match, the row's SID is written into userCred, which the caller gets back through ref.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using cyviRix.Framework.NeoWrapper;
using Neo.Core;

namespace cyviRix.Framework.Security
{
    /// <summary>
    /// Signs in a UserPRM account by name and password, checked against the SHA-256 hash the row
    /// holds (lowercase hex of the UTF-8 password).
    /// </summary>
    public static class DatabaseAuthenticator
    {
        public static bool Logon(ref UserCredentials userCred)
        {
            // Without a database string there is no table to check, so sign-in fails before any
            // connection opens.
            if (string.IsNullOrEmpty(userCred.DbContextString))
            {
                return false;
            }
            using (ObjectContext objectContext = new DBContext(userCred.DbContextString).GetObjectContext("DatabaseAuthenticator", true))
            {
                var cmd = new DbObjectContextCommand("SELECT SID FROM UserPRM WHERE Name = @Name AND PasswordHash = @PasswordHash");
                cmd.AddParameter("@Name", userCred.UserName);
                cmd.AddParameter("@PasswordHash", HashPassword(userCred.Password));
                object sid = objectContext.ExecuteScalar(cmd);
                if (sid == null)
                {
                    return false;
                }
                userCred.SID = sid as string;
                return true;
            }
        }

        private static string HashPassword(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A null password is hashed as the empty string instead of throwing.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""));
                // BitConverter writes the bytes as "AB-CD-…"; removing the dashes and lowering the
                // case gives 64 lowercase hex characters, the form the rows hold.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
