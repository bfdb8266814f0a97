/*
 * Tests the program's authentication entry points against a local LDAP server process that is
 * started once for the whole test run. DirectoryServer picks a free loopback port, climbs up from
 * the test assembly's folder to the one holding stubs/ldap-server, starts the server with node and
 * waits for its first output line. xUnit shares that single instance with ProgramTests through the
 * "directory" collection and disposes it afterwards, which kills the process. Each test passes the
 * server's host and fixed base DN to a Program method, and Printed captures Console.Out so tests
 * can check printed messages as well as the returned bool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace UnityLdap.Tests
{
    // Starts the directory stand-in (stubs/ldap-server) on a free port for the whole run.
    public class DirectoryServer : IDisposable
    {
        /// <summary>
        /// Base DN for every bind and search; the expected user DN in the mode 3 and 4 tests is
        /// built from it.
        /// </summary>
        public const string BaseDn = "DC=example,DC=com";
        public readonly string Host;
        private readonly Process process;

        public DirectoryServer()
        {
            // Port 0 lets the OS choose an unused port; the listener is stopped again so the node
            // process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Host = "localhost:" + port;

            string dir = Path.GetDirectoryName(typeof(DirectoryServer).Assembly.Location);
            // Climbs one folder at a time; with no stubs folder anywhere above, GetDirectoryName
            // ends at null and Path.Combine throws, so the loop cannot spin forever.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "ldap-server")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            // The found folder is the working directory so the relative script path resolves;
            // stdout is redirected so the constructor can read the ready line.
            process = Process.Start(new ProcessStartInfo("node", "stubs/ldap-server/server.js " + port)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The stand-in prints one line once it listens; its output closes if it cannot start.
            if (process.StandardOutput.ReadLine() == null)
            {
                throw new InvalidOperationException("the directory stand-in did not start");
            }
        }

        public void Dispose()
        {
            // WaitForExit after Kill ensures the server is gone before the run finishes.
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The name ties this fixture to the [Collection] attribute below; xUnit builds one
    /// DirectoryServer for every class in the collection.
    /// </summary>
    [CollectionDefinition("directory")]
    public class DirectoryCollection : ICollectionFixture<DirectoryServer> { }

    [Collection("directory")]
    public class ProgramTests
    {
        private readonly string host;

        /// <summary>
        /// xUnit injects the shared fixture instance here.
        /// </summary>
        public ProgramTests(DirectoryServer server)
        {
            host = server.Host;
        }

        // Runs a call with Console.Out captured; returns what it printed.
        private static string Printed(Func<bool> call, out bool result)
        {
            var output = new StringWriter();
            TextWriter original = Console.Out;
            // Console.Out is process-wide, so the finally restores it even if the call throws;
            // tests in one collection run one at a time, so captures do not mix.
            Console.SetOut(output);
            try
            {
                result = call();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void Mode1_DirectBind_SucceedsForTheRightPassword()
        {
            Assert.True(Program.AuthenticateUser("alice", "Alice-Pass1", "alice", host, DirectoryServer.BaseDn));
        }

        [Fact]
        public void Mode1_DirectBind_FailsForAWrongOrEmptyPassword()
        {
            bool result;
            Assert.Contains("Direct bind failed", Printed(() => Program.AuthenticateUser("alice", "wrong", "alice", host, DirectoryServer.BaseDn), out result));
            Assert.False(result);
            // Only the bool is checked for the empty password, not the printed message.
            Printed(() => Program.AuthenticateUser("alice", "", "alice", host, DirectoryServer.BaseDn), out result);
            Assert.False(result);
        }

        [Fact]
        public void Mode2_DirectBindSsl_SucceedsForTheRightPassword()
        {
            Assert.True(Program.AuthenticateUserssl("alice", "Alice-Pass1", "alice", host, DirectoryServer.BaseDn));
        }

        // The final result of modes 3 and 4 is not asserted for a found user: under Mono the
        // second bind stops at DirectoryEntry.NativeObject.
        [Fact]
        public void Mode3_ServiceAccount_FindsTheUsersDn()
        {
            bool result;
            string printed = Printed(() => Program.AuthenticateWithServiceAccount("svc-ldap", "Svc-Pass3", "alice", host, DirectoryServer.BaseDn, "alice", "Alice-Pass1"), out result);
            Assert.Contains("✅ Found user DN: CN=Alice,CN=Users," + DirectoryServer.BaseDn, printed);
        }

        [Fact]
        public void Mode3_ServiceAccount_FailsForAnUnknownOrWildcardNameAndAWrongServicePassword()
        {
            bool result;
            // "*" checks that a wildcard name does not match any user in the service-account
            // search.
            foreach (string name in new[] { "nobody", "*" })
            {
                Assert.Contains("❌ User not found.", Printed(() => Program.AuthenticateWithServiceAccount("svc-ldap", "Svc-Pass3", name, host, DirectoryServer.BaseDn, name, "x"), out result));
                Assert.False(result);
            }
            // Only the service password is wrong here, so the failure must come from the
            // service-account search itself.
            Assert.Contains("❌ Service account search failed", Printed(() => Program.AuthenticateWithServiceAccount("svc-ldap", "wrong", "alice", host, DirectoryServer.BaseDn, "alice", "Alice-Pass1"), out result));
            Assert.False(result);
        }

        [Fact]
        public void Mode4_ServiceAccountSsl_FindsTheUsersDn()
        {
            bool result;
            string printed = Printed(() => Program.AuthenticateWithServiceAccountssl("svc-ldap", "Svc-Pass3", "alice", host, DirectoryServer.BaseDn, "alice", "Alice-Pass1"), out result);
            Assert.Contains("✅ Found user DN: CN=Alice,CN=Users," + DirectoryServer.BaseDn, printed);
        }

        [Fact]
        public void Mode5_LdapPath_SucceedsForTheRightPassword()
        {
            bool result;
            // Mode 5 takes a full LDAP path rather than a separate host and base DN.
            Assert.Contains("Credentials validated!!", Printed(() => Program.AuthenticateUser("bob", "Bob-Pass2", "LDAP://" + host + "/" + DirectoryServer.BaseDn), out result));
            Assert.True(result);
        }

        [Fact]
        public void Mode5_LdapPath_FailsForAWrongPasswordOrAMissingBase()
        {
            bool result;
            Printed(() => Program.AuthenticateUser("bob", "wrong", "LDAP://" + host + "/" + DirectoryServer.BaseDn), out result);
            Assert.False(result);
            // The password is correct but the base DN is not one the server holds, so the failure
            // comes from the path, not the credentials.
            Printed(() => Program.AuthenticateUser("bob", "Bob-Pass2", "LDAP://" + host + "/DC=nowhere,DC=com"), out result);
            Assert.False(result);
        }
    }
}
