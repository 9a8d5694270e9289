/*
 * Checks the client heartbeat: a send with a valid session must be recorded for that user, and a
 * token the server never issued must fail with a NotificationAuthException that asks for the
 * stored session to be cleared.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GalbeRa.Tests
{
    public class HeartbeatTests
    {
        [Fact]
        public async Task SendIsRecordedForTheUser()
        {
            // One second of slack, so a heartbeat stamped in the same second as the start still
            // passes the >= check.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            await new NotifierClientHeartbeatService().SendAsync(StubServer.SignIn(), CancellationToken.None);
            Assert.True(StubServer.LastHeartbeatUtc() >= before);
        }

        [Fact]
        public async Task UnknownTokenClearsTheStoredSession()
        {
            var session = new NotificationAuthSession { UserId = StubServer.UserId, IdToken = "not-issued-by-the-server" };
            var error = await Assert.ThrowsAsync<NotificationAuthException>(() =>
                new NotifierClientHeartbeatService().SendAsync(session, CancellationToken.None));
            Assert.True(error.ClearStoredSession);
        }
    }
}
