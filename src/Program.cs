/*
 * Reads directory settings from the application configuration, prompts for a username and a masked
 * password, and checks them against an LDAP directory by the method that AuthMode selects. Modes 1
 * and 2 bind as the user and search for that user's own account. Modes 3 and 4 first search with a
 * service account, then bind again as the user. Mode 5 binds to a complete configured path and
 * runs an unfiltered search. Each check catches its own exceptions, prints them and returns false,
 * so Main only reports success or failure.
 */
using System;
using System.Configuration;
using System.DirectoryServices;

namespace UnityLdap
{
    internal class Program
    {
        static void Main(string[] args)
        {
            // Read LDAP config from app.config
            string ldapBaseDn = ConfigurationManager.AppSettings["DirectoryPath"];
            string domCtrlr = ConfigurationManager.AppSettings["DirectoryDomain"];
            string authMode = ConfigurationManager.AppSettings["AuthMode"];
            string ldapServer = ConfigurationManager.AppSettings["LDAPServer"];
           


            Console.Write("Enter Username: ");
            string username = Console.ReadLine();

            Console.Write("Enter Password: ");
            // ReadPassword blocks until Enter, so nothing is sent to the directory before the
            // whole password is typed.
            string password = ReadPassword();

            // Stays false when no branch matches, so an unknown mode ends with the failure
            // message.
            bool isValid = false;


                // The comparisons are exact string matches, and a missing AuthMode key yields
                // null, which falls to the final else. The typed username is passed twice: once as
                // the bind name and once as the account name to search for.
                if (authMode == "1")
                {
                    // Direct bind with the user's credentials
                    isValid = AuthenticateUser(username, password, username, domCtrlr, ldapBaseDn);
                }
                else if (authMode == "2")
                {
                    // Direct bind with the user's credentials over ssl
                    isValid = AuthenticateUserssl(username, password, username, domCtrlr, ldapBaseDn);
                }
                else if (authMode == "3")
                {
                    // Service account-based auth
                    string serviceAccount = ConfigurationManager.AppSettings["ServiceAccountUser"];
                string servicePassword = ConfigurationManager.AppSettings["ServiceAccountPassword"];

                    isValid = AuthenticateWithServiceAccount(serviceAccount, servicePassword, username, domCtrlr, ldapBaseDn, username, password);
                }
                else if (authMode == "4")
                {
                    // Service account-based auth with ssl
                    string serviceAccount = ConfigurationManager.AppSettings["ServiceAccountUser"];
                    string servicePassword = ConfigurationManager.AppSettings["ServiceAccountPassword"];

                    isValid = AuthenticateWithServiceAccountssl(serviceAccount, servicePassword, username, domCtrlr, ldapBaseDn, username, password);
                }
                else if (authMode == "5")
                {
                    // Direct auth against the configured LDAP path
                    isValid = AuthenticateUser(username, password, ldapServer);
                }
                else
                {
                    Console.WriteLine("❌ Invalid AuthMode specified in app.config (use '1' or '2')"); 

                }

            

            Console.WriteLine(isValid ? "✅ Authentication Successful" : "❌ Authentication Failed");

            Console.WriteLine("Press any key to exit...");
            // Waits for a key so the result stays visible before the console window closes.
            Console.ReadKey();
        }


        //Method 1: LDAP direct Bind:

        public static bool  AuthenticateUser(string userName, string password, string samaccountname, string ldapserver, string ldapbasedn)
        {
            

            try
            {
                // DirectoryEntry binds lazily, so a wrong password surfaces as an exception from
                // FindOne and is caught below. Correct credentials but no matching account give a
                // null result and also return false.
                using (DirectoryEntry root = new DirectoryEntry("LDAP://" + ldapserver + "/" + ldapbasedn, userName, password, AuthenticationTypes.Secure))
                using (DirectorySearcher searcher = new DirectorySearcher(root))
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.PropertiesToLoad.Add("samaccountname");
                    searcher.PropertiesToLoad.Add("cn");
                    // Escaping keeps typed characters literal; for example "a*b" becomes
                    // "(&(objectClass=user)(samaccountname=a\2ab))", which matches only that exact
                    // name and not a wildcard.
                    searcher.Filter = "(&(objectClass=user)(samaccountname=" + EscapeLdapFilterValue(samaccountname) + "))"; 

                    SearchResult result = searcher.FindOne();

                    // If we found the user, authentication succeeded
                    return result != null;
                }
            }
            catch (Exception ex)
            {

                // ex.ToString() prints the exception type, message and stack trace, not just the
                // message.
                Console.WriteLine("❌ Direct bind failed:\n" + ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// Same return rules as the LDAP variant: an exception, including a failed bind, gives
        /// false, and so does a search that finds no matching account.
        /// </summary>
        public static bool AuthenticateUserssl(string userName, string password, string samaccountname, string ldapserver, string ldapbasedn)
        {
            try
            {
                // Same steps as the LDAP variant; only the SSL flag differs (LDAPS is not an ADsPath scheme).
                using (DirectoryEntry root = new DirectoryEntry("LDAP://" + ldapserver + "/" + ldapbasedn, userName, password, AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer))
                using (DirectorySearcher searcher = new DirectorySearcher(root))
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.PropertiesToLoad.Add("samaccountname");
                    searcher.PropertiesToLoad.Add("cn");
                    searcher.Filter = "(&(objectClass=user)(samaccountname=" + EscapeLdapFilterValue(samaccountname) + "))";

                    SearchResult result = searcher.FindOne();

                    // If we found the user, authentication succeeded
                    return result != null;
                }
            }
            catch (Exception ex)
            {

                Console.WriteLine("❌ Direct bind failed:\n" + ex.ToString());
                return false;
            }
        }



        //Method 2: LDAP using Service Account bind
        public static bool AuthenticateWithServiceAccount(string serviceUser, string servicePassword, string samaccountname, string ldapserver, string ldapbasedn, string userName, string userPassword)
        {
            // Filled from the search and printed; the second bind below authenticates with
            // userName, not with this DN.
            string userDn = null;

            try
            {
                // The first bind uses the service credentials. A wrong service password or an
                // unreachable server fails here with "search failed", before the user's password
                // is ever sent.
                using (DirectoryEntry root = new DirectoryEntry("LDAP://" + ldapserver + "/" + ldapbasedn, serviceUser, servicePassword, AuthenticationTypes.Secure))
                using (DirectorySearcher searcher = new DirectorySearcher(root))
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.Filter = "(&(objectClass=user)(samaccountname=" + EscapeLdapFilterValue(samaccountname) + "))";
                    searcher.PropertiesToLoad.Add("distinguishedName");

                    SearchResult result = searcher.FindOne();

                    // Null means no user object with that account name exists under the base DN;
                    // returning early skips the second bind entirely.
                    if (result == null)
                    {
                        Console.WriteLine("❌ User not found.");
                        return false;
                    }

                    // Indexing [0] works because distinguishedName was requested through
                    // PropertiesToLoad above.
                    userDn = result.Properties["distinguishedName"][0].ToString();
                    Console.WriteLine("✅ Found user DN: " + userDn);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Service account search failed:\n" + ex.ToString());
                return false;
            }

            // Step 2: Bind with the user's name and user-provided password
            try
            {
                // This path holds only the server, with no base DN. Reading NativeObject forces
                // the bind that the constructor defers, so a bad password throws here and is
                // reported by the catch.
                using (DirectoryEntry userEntry = new DirectoryEntry("LDAP://" + ldapserver, userName, userPassword, AuthenticationTypes.Secure))
                {
                    // This will throw an exception if the password is incorrect
                    var test = userEntry.NativeObject;

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ User credential bind failed:\n" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Mirrors AuthenticateWithServiceAccount step for step; the only difference is that both
        /// DirectoryEntry objects add the SecureSocketsLayer flag.
        /// </summary>
        public static bool AuthenticateWithServiceAccountssl(string serviceUser, string servicePassword, string samaccountname, string ldapserver, string ldapbasedn, string userName, string userPassword)
        {
            string userDn = null;

            try
            {
                // Same two-step flow as the LDAP variant, with the SSL flag on both binds.
                using (DirectoryEntry root = new DirectoryEntry("LDAP://" + ldapserver + "/" + ldapbasedn, serviceUser, servicePassword, AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer))
                using (DirectorySearcher searcher = new DirectorySearcher(root))
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.Filter = "(&(objectClass=user)(samaccountname=" + EscapeLdapFilterValue(samaccountname) + "))";
                    searcher.PropertiesToLoad.Add("distinguishedName");

                    SearchResult result = searcher.FindOne();

                    if (result == null)
                    {
                        Console.WriteLine("❌ User not found.");
                        return false;
                    }

                    userDn = result.Properties["distinguishedName"][0].ToString();
                    Console.WriteLine("✅ Found user DN: " + userDn);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Service account search failed:\n" + ex.ToString());
                return false;
            }

            // Step 2: Bind with the user's name and user-provided password
            try
            {
                using (DirectoryEntry userEntry = new DirectoryEntry("LDAP://" + ldapserver, userName, userPassword, AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer))
                {
                    // This will throw an exception if the password is incorrect
                    var test = userEntry.NativeObject;

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ User credential bind failed:\n" + ex.ToString());
                return false;
            }
        }


        //Method 3: LDAP Authentication (Without SSL):

        public static bool AuthenticateUser(string usr, string pwd, string ldapServer)
        {
            // Starts false, so every path that does not reach the success branch returns false.
            bool authentic = false;
            DirectoryEntry entry = null;
            try
            {
             
                // Empty credentials would bind as the running process, not as the user.
                if (string.IsNullOrEmpty(usr) || string.IsNullOrEmpty(pwd))
                {
                    Console.WriteLine("Invalid Credentials!!");
                    return false;
                }
                // No AuthenticationTypes argument is given, so the constructor's default is used.
                // The path is used exactly as configured.
                entry = new DirectoryEntry(ldapServer, usr, pwd);
                DirectorySearcher deSearch = new DirectorySearcher(entry);
                SearchResult results = null;
                // With no filter set, the searcher uses its default "(objectClass=*)" and returns
                // the first object under the path. Any result therefore shows that the bind, which
                // happens lazily here, succeeded.
                results = deSearch.FindOne();

                // Null means the bind worked but nothing under the path was visible to this
                // account, and that is still treated as failure.
                if (null != results)
                {
                    Console.WriteLine("Credentials validated!!");
                    authentic = true;
                }
                else
                {
                    Console.WriteLine("Invalid Credentials!!");
                    authentic = false;
                }
            }
            catch (Exception ex)
            {
                // Failed to authenticate. Most likely it is caused by unknown user id or bad strong password.
                Console.WriteLine("Error while authenticating user. " + ex.ToString());
                authentic = false;
            }
            finally
            {
                // The finally block also runs after the early return above, where entry is still
                // null; the guard covers that case.
                if (entry != null)
                {
                    entry.Close();
                }
            }
            return authentic;
        }


        // Escapes special characters in a value placed into an LDAP search filter
        private static string EscapeLdapFilterValue(string value)
        {
            // Null or empty input is returned unchanged; an empty name gives the filter
            // "(samaccountname=)".
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var escaped = new System.Text.StringBuilder();
            foreach (char ch in value)
            {
                // Each character is handled once and output is never rescanned, so the backslashes
                // added by the other cases are not escaped a second time. For example "(x)"
                // becomes "\28x\29".
                switch (ch)
                {
                    // The hex codes are the character values, written in the backslash-hex form
                    // that LDAP search filters use.
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }


        //ReadPassword function

        private static string ReadPassword()
        {
            var password = new System.Text.StringBuilder();
            ConsoleKey key;
            do
            {
                // intercept: true stops the pressed key from echoing, so only the asterisks
                // written below appear on screen.
                var keyInfo = Console.ReadKey(intercept: true);
                key = keyInfo.Key;

                // A backspace on an empty buffer falls through to the next test; '\b' is a control
                // character, so it is ignored.
                if (key == ConsoleKey.Backspace && password.Length > 0)
                {
                    // handle backspace
                    Console.Write("\b \b");
                    password.Length--;
                }
                else if (!char.IsControl(keyInfo.KeyChar))
                {
                    Console.Write("*");
                    password.Append(keyInfo.KeyChar);
                }
            } while (key != ConsoleKey.Enter);

            // The Enter key was intercepted and not echoed, so this moves the cursor to the next
            // line before the result is printed.
            Console.WriteLine();
            return password.ToString();
        }
    }
}
