/*
 * Exercises KxLDAPAuthentication against a directory server on the local machine. Every test
 * starts with Configure, which writes the settings and returns an instance that reads them back.
 * Port 1 is used for a server that does not answer, so passing it for one server or the other
 * decides which server the code must use.
 */
using System.Collections.Generic;
using Garlezo.Core.Configuration;
using Garlezo.Core.Security;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Against the slapd that test.sh starts on 127.0.0.1:18389 with tests/ldap/entries.ldif.
    /// </summary>
    public class LdapTests
    {
        private const int Slapd = 18389, Closed = 1;

        /// <summary>
        /// The schema must exist first because the settings are kept in the configuration table.
        /// The setters in the initializer already store each value, so a fresh instance returned
        /// afterwards sees the same settings.
        /// </summary>
        private static KxLDAPAuthentication Configure(int server1Port, int server2Port)
        {
            Database.EnsureSchema();
            new KxLDAPAuthentication
            {
                Server1 = "127.0.0.1",
                Server1Port = server1Port,
                Server1UserName = "cn=admin,dc=example,dc=org",
                Server1Password = "secret",
                Server1AuthenticationMethod = "None",
                Server2 = "127.0.0.1",
                Server2Port = server2Port,
                ServerDomain = "ou=people,dc=example,dc=org",
                UserNameField = "uid",
                ObjectClass = "inetOrgPerson",
                IdPropertyName = new List<string> { "employeeNumber" },
                UseSearchPath = false
            };
            return new KxLDAPAuthentication();
        }

        [Fact]
        public void SettingsAreKeptInTheConfigurationTableAndThePasswordEncrypted()
        {
            Configure(Slapd, Closed);
            var ldap = new KxLDAPAuthentication();

            Assert.Equal("127.0.0.1", ldap.Server1);
            Assert.Equal(Slapd, ldap.Server1Port);
            Assert.Equal("cn=admin,dc=example,dc=org", ldap.Server1UserName);
            Assert.Equal("None", ldap.Server1AuthenticationMethod);
            Assert.Equal("ou=people,dc=example,dc=org", ldap.ServerDomain);
            Assert.Equal("uid", ldap.UserNameField);
            Assert.Equal("inetOrgPerson", ldap.ObjectClass);
            Assert.Equal(new[] { "employeeNumber" }, ldap.IdPropertyName);
            Assert.Equal("secret", ldap.Server1Password);
            // The stored value must not contain the plain password, while the property still
            // returns it readable.
            Assert.DoesNotContain("secret", KxDbConfiguration.GetConfiguration("LDAPServer1Password"));
        }

        [Fact]
        public void DefaultServerIsServerOneAndServerTwoWhenOneCannotBeReached()
        {
            Assert.StartsWith("LDAP://127.0.0.1:18389/", Configure(Slapd, Closed).GetDefaultServer().Path);
            Assert.StartsWith("LDAP://127.0.0.1:18389/", Configure(Closed, Slapd).GetDefaultServer().Path);
            Assert.Null(Configure(Closed, Closed).GetDefaultServer());
        }

        [Fact]
        public void FindEntrySearchesOneLevelThenTheSubtreeAndEscapesFilters()
        {
            var ldap = Configure(Slapd, Closed);

            Assert.EndsWith("/uid=ann,ou=people,dc=example,dc=org", ldap.FindEntry("ann").Path);
            // This entry lies one OU deeper, so the one-level search misses it and only the logged
            // subtree search finds it.
            Assert.EndsWith("/uid=bob,ou=students,ou=people,dc=example,dc=org", ldap.FindEntry("bob").Path);
            Assert.Contains("Attempting Subtree Search for: bob", ldap.Log.ToString());
            // A lone * or a filter fragment is escaped and matched as a literal user name, so
            // neither one finds an entry.
            Assert.Null(ldap.FindEntry("*"));
            Assert.Null(ldap.FindEntry("ann)(uid=*"));
        }

        [Fact]
        public void SearchPathIsTheEntrysDistinguishedNameFromItsFirstOU()
        {
            var ldap = Configure(Slapd, Closed);
            // With UseSearchPath on, the search path is revised from the found entry, and the log
            // records the revised path.
            ldap.UseSearchPath = true;

            ldap.FindEntry("lourdes");
            Assert.Contains("Revised Path = ou=people,dc=example,dc=org", ldap.Log.ToString());
        }

        [Fact]
        public void UserExistsOnlyForUsersInTheDirectory()
        {
            // Server one is the port that does not answer, so this lookup goes through server two.
            var ldap = Configure(Closed, Slapd);

            Assert.True(ldap.UserExists("bob"));
            Assert.False(ldap.UserExists("nobody"));
        }

        [Fact]
        public void AnEmptyPasswordIsNeverAuthenticated()
        {
            var ldap = Configure(Slapd, Closed);

            // An empty password in a simple bind would make it an unauthenticated bind, which some
            // servers accept, so both methods are expected to refuse it.
            Assert.False(ldap.Authenticate("bob", ""));
            Assert.False(ldap.AuthenticateExtended("bob", ""));
        }

        [Fact]
        public void StudentIdOfAnUnknownUserIsNotFound()
        {
            var ldap = Configure(Slapd, Closed);

            Assert.Equal("", ldap.GetStudentIdForUser("nobody", "x"));
            // An unknown user gives an empty id and a LastError message rather than an exception.
            Assert.Equal("User Name not found", ldap.LastError);
        }
    }
}
