using Continua.Shared.Logging;
using System;
using System.DirectoryServices;
using System.Net;
using Continua.Shared.Exceptions;
using System.Text;
using System.Runtime.InteropServices;

namespace Continua.Shared.DirectoryServices
{
    /// <summary>
    /// Stateless static helpers with no fields, so calls share nothing but the logger.
    /// </summary>
    public static class LdapUtilities
    {
        /// <summary>
        /// Validates a userId and password against Active Directory
        /// </summary>
        /// <param name="credentials"></param>
        /// <returns></returns>
        public static bool Authenticate(NetworkCredential credentials)
        {
            string username = $"{credentials.Domain}\\{credentials.UserName}";
            string path = "LDAP://" + credentials.Domain;
            try
            {
                using (DirectoryEntry dirEntry = new DirectoryEntry(path, username, credentials.Password))
                {
                    Log.Write.Debug("LDAP Authentication", "Authenticating '{0}' against LDAP at '{1}'", username, path);

                    try
                    {
                        // Reading NativeObject forces the bind with the given name and password,
                        // so a bad domain or password throws here and the search below only runs
                        // after a successful bind.
                        var throwexceptionifdomaindoesntexist = dirEntry.NativeObject;
                        using (var searcher = new DirectorySearcher(dirEntry))
                        {
                            // The user name is escaped so filter characters such as * or ( in it
                            // are matched literally; only cn is loaded because just the presence
                            // of a result is checked.
                            searcher.Filter = $"(SAMAccountName={EscapeLdapFilterValue(credentials.UserName)})";
                            searcher.PropertiesToLoad.Add("cn");

                            var searchResult = searcher.FindOne();

                            // A bind that succeeds but finds no matching account still counts as a
                            // failed authentication.
                            if (searchResult == null)
                            {
                                Log.Write.Debug("LDAP Authentication", "Could not authenticate '{0}' against LDAP at '{1}'", username, path);
                                return false;
                            }
                        }
                    }
                    catch (DirectoryServicesCOMException ex) //Happens if bad password etc.
                    {
                        // Directory and COM errors are the expected outcome for rejected
                        // credentials, so they are logged only at debug level; any other exception
                        // is logged as an error below.
                        Log.Write.Debug("LDAP Authentication", "Could not authenticate '{0}' against LDAP at '{1}'. Details: {2}", username, path, ex.ToDetailedString());
                        return false;
                    }
                    catch(COMException ex)
                    {
                        Log.Write.Debug("LDAP Authentication", "Could not authenticate '{0}' against LDAP at '{1}'. Details: {2}", username, path, ex.ToDetailedString());
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Log.Write.Error("LDAP Authentication", "An exception occurred while authenticating against LDAP at '{0}' for user '{1}'. Details: {2}", 
                            path, username, ex.ToDetailedString());
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions from constructing or disposing the DirectoryEntry, which the
                // inner handlers do not reach.
                Log.Write.Error("LDAP Authentication", "An exception occurred while creating a directory entry for authenticating against LDAP at '{0}' for user '{1}'. Details: {2}",
                            path, username, ex.ToDetailedString());
                return false;
            }

            // Reached only when the bind succeeded and the search found the account.
            Log.Write.Debug("LDAP Authentication", "User '{0}' is authenticated against LDAP at '{1}'", username, path);
            return true;
        }

        /// <summary>
        /// Gets the string SID for a specific user
        /// </summary>
        /// <param name="domainAndUsername"></param>
        /// <returns></returns>
        public static string GetUserSid(string domainAndUsername)
        {
            // The input must be exactly DOMAIN\name; "jdoe" or "CORP\a\b" split into 1 or 3 parts
            // and yield null. A null argument throws here, outside the try blocks.
            var splitUsername = domainAndUsername.Split('\\');

            if (splitUsername.Length != 2)
            {
                return null;
            }

            string domain = splitUsername[0];
            string samAccountName = splitUsername[1];

            var path = "LDAP://" + domain;

            try
            {
                // Constructed without credentials, so the directory is bound with the identity the
                // process runs under.
                using (var rootEntry = new DirectoryEntry(path))
                {
                    try
                    {
                        using (var searcher = new DirectorySearcher(rootEntry))
                        {
                            Log.Write.Debug("LDAP Utilities", "Searching LDAP at '{0}' for SAMAccountName '{1}' ", path, samAccountName);

                            searcher.Filter = $"(SAMAccountName={EscapeLdapFilterValue(samAccountName)})";
                            searcher.PropertiesToLoad.Add("cn");
                            // objectSid is requested alongside cn because the SID bytes are read
                            // from the entry below.
                            searcher.PropertiesToLoad.Add("objectSid");

                            var searchResult = searcher.FindOne();
                            DirectoryEntry userEntry;

                            // The assignment inside the condition runs only when a result exists;
                            // a missing result or a null entry both give null.
                            if (searchResult == null || (userEntry = searchResult.GetDirectoryEntry()) == null)
                            {
                                Log.Write.Debug("LDAP Utilities", "Could not find SAMAccountName '{0}' when searching LDAP at '{1}'.", samAccountName, path);

                                return null;
                            }

                            // If objectSid is not a byte array the cast throws and the general
                            // handler below returns null; a failed conversion also returns null
                            // from the converter itself.
                            try
                            {
                                return ConvertByteToStringSid((byte[])userEntry.Properties["objectSid"].Value);
                            }
                            finally
                            {
                                // The entry from GetDirectoryEntry is disposed whether the
                                // conversion returns or throws.
                                userEntry.Dispose();
                            }

                        }
                    }
                    catch (DirectoryServicesCOMException ex) //Happens if bad password etc.
                    {
                        Log.Write.Debug("LDAP Utilities", "Could not search LDAP at '{0}' for username '{1}'. Details: {2}", path, samAccountName, ex.ToDetailedString());
                        return null;
                    }
                    catch (COMException ex)
                    {
                        Log.Write.Debug("LDAP Utilities", "Could not search LDAP at '{0}' for username '{1}'. Details: {2}", path, samAccountName, ex.ToDetailedString());
                        return null;
                    }
                    catch (Exception ex)
                    {
                        Log.Write.Error("LDAP Utilities", "An exception occurred while searching LDAP at '{0}' for username '{1}'. Details: {2}",
                            path, samAccountName, ex.ToDetailedString());
                        return null;
                    }
                    finally
                    {
                        rootEntry.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures while creating or disposing the root entry, which the inner
                // handlers do not reach.
                Log.Write.Error("LDAP Utilities", "An exception occurred while creating a directory entry for searching LDAP at '{0}' for user '{1}'. Details: {2}",
                            path, samAccountName, ex.ToDetailedString());
                return null;
            }
        }

        /// <summary>
        /// Replaces each of the five special filter characters with a backslash and two hex digits,
        /// e.g. "a*b(c)" becomes "a\2ab\28c\29"; null input returns null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Characters not listed below are copied unchanged.
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    // Backslash itself is escaped too, so a literal backslash in the name cannot
                    // combine with the following characters into an escape sequence.
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// Reads the binary SID layout: byte 0 is the revision, byte 1 is the sub-authority count,
        /// bytes 2 to 7 are the authority (big-endian), and each sub-authority is 4 bytes from offset 8. With
        /// a count of 2, the sub-authorities are read at offsets 8 and 12. An array shorter than
        /// the count implies throws, which is logged, and the method returns null.
        /// </summary>
        private static string ConvertByteToStringSid(Byte[] sidBytes)
        {
            // Each field below is appended after a dash, starting from the revision byte right
            // after "S-".
            StringBuilder strSid = new StringBuilder();
            strSid.Append("S-");

            try
            {
                // Add SID revision.
                strSid.Append(sidBytes[0].ToString());
                // Next six bytes are SID authority value.
            
                if (sidBytes[2] != 0 || sidBytes[3] != 0)
                {
                    // When either of bytes 2 and 3 is nonzero, all six authority bytes are written
                    // as hex, e.g. bytes 00 01 00 00 00 05 give "-0x000100000005".
                    string temp = string.Format("0x{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}", (Int16)sidBytes[2], (Int16)sidBytes[3], (Int16)sidBytes[4], (Int16)sidBytes[5], (Int16)sidBytes[6], (Int16)sidBytes[7]);
                    strSid.Append("-");
                    strSid.Append(temp);
                }
                else
                {
                    // Otherwise bytes 4 to 7 are combined big-endian into a decimal, e.g. 00 00 00
                    // 05 gives 5, so revision 1 with that authority reads "S-1-5".
                    Int64 iVal = (Int64)(sidBytes[7]) + (Int64)(sidBytes[6] << 8) + (Int64)(sidBytes[5] << 16) + ((Int64)sidBytes[4] << 24);
                    strSid.Append("-");
                    strSid.Append(iVal.ToString());
                }

                // Get sub authority count...
                int subAuthorityCount = Convert.ToInt32(sidBytes[1]);
                // Loop through Sub Authorities.
                for (int i = 0; i < subAuthorityCount; i++)
                {
                    // With revision 1, count 4 and 4-byte sub-authorities read at offsets 8, 12,
                    // 16 and 20, the array must hold at least 24 bytes.
                    int offset = 8 + (i * 4);
                    // BitConverter uses the machine's byte order, unlike the big-endian authority
                    // above; on a little-endian machine bytes 15 00 00 00 give 21, appended as
                    // "-21".
                    UInt32 subAuthority = BitConverter.ToUInt32(sidBytes, offset);
                    strSid.Append("-");
                    strSid.Append(subAuthority.ToString());
                }
            }
            catch (Exception ex)
            {
                // A null array also ends here through the first index, so GetUserSid returns null
                // for it as well.
                Log.Write.Error("LDAP Utilities", " An exception occurred while converting sid bytes to a string: {0}", ex.ToDetailedString());
                return null;
            }

            return strSid.ToString();
        }
    }
}
