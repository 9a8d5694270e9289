/*
 * Exercises the notification sign-in, event, annotation and credential clients against the test
 * server, with StubServer used to sign in and to add, remove or clear events directly. Sign-in
 * failures come back as NotificationAuthException, whose ClearStoredSession flag tells whether a
 * remembered session must be dropped. Annotations hold a handling status and a memo per event and
 * are merged back by GetRecentAsync. ClearCompletedAsync removes the events marked completed. A
 * credential loads for an account index only when the expected account id matches.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GalbeRa.Tests
{
    public class FirebaseStandInTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets its own
        /// receiver.
        /// </summary>
        private readonly FirebaseProductNotificationReceiver receiver = new FirebaseProductNotificationReceiver();
        private readonly CancellationToken none = CancellationToken.None;

        [Fact]
        public async Task WrongPasswordKeepsTheStoredSession()
        {
            var error = await Assert.ThrowsAsync<NotificationAuthException>(() =>
                new FirebaseNotificationAuthClient().SignInAsync(StubServer.Email, "wrong-password", none));
            Assert.Equal("이메일 또는 비밀번호가 올바르지 않습니다.", error.Message);
            // A wrong password must not drop the remembered session.
            Assert.False(error.ClearStoredSession);
        }

        [Fact]
        public async Task RightPasswordEndsInTheLicenceRefusal()
        {
            var error = await Assert.ThrowsAsync<NotificationAuthException>(() =>
                new FirebaseNotificationAuthClient().SignInAsync(StubServer.Email, StubServer.Password, none));
            Assert.Equal("이 계정에는 프로그램 이용권이 등록되어 있지 않습니다.", error.Message);
            // A right password on an account without a licence must drop the session, since it
            // cannot be used.
            Assert.True(error.ClearStoredSession);
        }

        [Fact]
        public async Task RecentEventsTakeSavedAnnotationsAndKeepOlderOnes()
        {
            // Server events are cleared first, so only the two added below are in play.
            StubServer.ClearEvents();
            var session = StubServer.SignIn();
            var older = StubServer.AddEvent("오래된 알림");
            var recent = StubServer.AddEvent("새 알림");
            await receiver.SaveAnnotationAsync(session, older, "completed", "처리함", none);
            await receiver.SaveAnnotationAsync(session, recent, "contacted", "연락 중", none);
            // The older event leaves the server feed after being annotated, so it can only come
            // back through its saved annotation.
            StubServer.RemoveEvent(older.EventId);

            var events = await receiver.GetRecentAsync(session, none);

            var merged = Assert.Single(events, item => item.EventId == recent.EventId);
            Assert.Equal("연락 중", merged.Memo);
            Assert.Equal("contacted", merged.HandlingStatus);
            // The removed event is returned exactly once, with its message, memo and status all
            // rebuilt from the annotation.
            var kept = Assert.Single(events, item => item.EventId == older.EventId);
            Assert.Equal("오래된 알림", kept.Message);
            Assert.Equal("처리함", kept.Memo);
            Assert.Equal("completed", kept.HandlingStatus);
        }

        [Fact]
        public async Task SavingForAnUnknownEventGivesTheNotFoundMessage()
        {
            // No event was ever added with this id, so the save has nothing to attach the
            // annotation to.
            var unknown = new ProductNotificationEvent { EventId = "20260801010203004-0123456789abcdef0123456789abcdef", Message = "없는 알림" };
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                receiver.SaveAnnotationAsync(StubServer.SignIn(), unknown, "contacted", "", none));
            Assert.StartsWith("원본 알림 기록을 찾지 못했습니다.", error.Message);
        }

        [Fact]
        public async Task ClearingRemovesCompletedEventsOnly()
        {
            StubServer.ClearEvents();
            var session = StubServer.SignIn();
            var completed = StubServer.AddEvent("거래 완료된 알림");
            var unread = StubServer.AddEvent("아직 안 본 알림");
            // Only the first event is marked completed, and the second has no annotation at all.
            await receiver.SaveAnnotationAsync(session, completed, "completed", "", none);

            await receiver.ClearCompletedAsync(session, 0, none);

            var ids = (await receiver.GetRecentAsync(session, none)).Select(item => item.EventId).ToList();
            // The completed event is gone, while the unannotated one stays.
            Assert.DoesNotContain(completed.EventId, ids);
            Assert.Contains(unread.EventId, ids);
        }

        [Fact]
        public async Task CredentialLoadsForItsAccountId()
        {
            var credential = await new FirebaseMarketplaceCredentialClient().LoadAsync(
                StubServer.SignIn(), StubServer.CredentialAccountIndex, StubServer.CredentialId, none);
            Assert.Equal(StubServer.CredentialId, credential.Identifier);
            // Only the presence of a password is checked, not its value.
            Assert.NotEmpty(credential.Password);
        }

        [Fact]
        public async Task CredentialForAnotherIdGivesTheMismatchMessage()
        {
            // The account index is right but the id passed in differs, which must be refused with
            // the mismatch message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new FirebaseMarketplaceCredentialClient().LoadAsync(
                StubServer.SignIn(), StubServer.CredentialAccountIndex, "someone-else", none));
            Assert.StartsWith("알림 계정과 서버 로그인 정보가 일치하지 않습니다.", error.Message);
        }
    }
}
