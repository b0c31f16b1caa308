/*
 * Checks the account lookup pipe against a directory file that the constructor writes and names
 * through CPAAUTH_DIRECTORY. Setting the variable after the shared service starts works because
 * LdifDirectory.Load reads it again on each call.
 */
using System;
using System.IO;
using Xunit;

namespace DocopriAuthService.Tests {
    [Collection("service")]
    public class ADAuthTests {
        public ADAuthTests(ServiceFixture service) {
            string directory = Path.Combine(TestService.Folder, "directory.ldif");
            File.WriteAllText(directory,
                "dn: CN=Dana,CN=Users,DC=corp,DC=test\nsAMAccountName: dana\nmail: dana@corp.test\n\n" +
                "dn: CN=Eve,CN=Users,DC=corp,DC=test\nsAMAccountName: eve\n");
            Environment.SetEnvironmentVariable("CPAAUTH_DIRECTORY", directory);
        }

        [Fact]
        public void AnswersTheAccountsMappedUserId() {
            // dana's mail value follows the success code.
            var reply = PipeClient.Ask("f4cdpaadauth", "corp.test", "dana", "mail");

            Assert.Equal(CPAMessages.PA_SUCCESS, reply.ReadUInt32());
            Assert.Equal("dana@corp.test", reply.ReadText());
        }

        /// <summary>
        /// The rows leave out, in turn, the account, its mail attribute and the domain.
        /// </summary>
        [Theory]
        [InlineData("corp.test", "frank", "mail", 80600u)]
        [InlineData("corp.test", "eve", "mail", 80602u)]
        [InlineData("other.test", "dana", "mail", 80603u)]
        public void AnswersWhyNoUserIdWasFound(string domain, string account, string idMapping, uint msgId) {
            var reply = PipeClient.Ask("f4cdpaadauth", domain, account, idMapping);

            Assert.Equal(msgId, reply.ReadUInt32());
            // A failure reply is its code alone, with nothing after it.
            Assert.Equal(reply.BaseStream.Length, reply.BaseStream.Position);
        }
    }
}
