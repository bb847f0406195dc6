/*
 * Tests two client parts: the draft outbox that queues basket drafts and uploads them, and the
 * signed software-update check and download. DraftOutbox keeps its queue in an IDraftQueueStore,
 * here a JSON byte store. A fresh outbox over the same store resumes the same queue, and PumpAsync
 * sends queued drafts through an upload delegate for one DraftOwner. SoftwareUpdates is built with
 * the origin, a public key and the stub server. It must return a release from CheckAsync before
 * DownloadAsync will fetch that release's installer. A help-article test checks that an invalid
 * key is refused before any request.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

public class SyncTests
{
    static readonly DraftOwner Owner = new(1, 7);
    /// <summary>
    /// A basket line whose quantity is 2, the value the first sync test reads back from the server.
    /// </summary>
    static readonly BasketLine Tea = new(1, "Tea", "T1", 25.00m, 2, 0, "v1");

    /// <summary>Keeps the queue as serialised JSON, as the app's encrypted store does.</summary>
    sealed class QueueStore : IDraftQueueStore
    {
        /// <summary>
        /// Holds the whole queue as bytes. A new outbox over the same store sees only what was
        /// written and read back, not a shared object.
        /// </summary>
        public byte[]? Saved;
        /// <summary>
        /// Nothing saved yet reads as null, which stands for an empty store.
        /// </summary>
        public Task<DraftQueueState> ReadAsync(CancellationToken ct) => Task.FromResult(Saved is null ? null! : JsonSerializer.Deserialize<DraftQueueState>(Saved, ApiJson.Options)!);
        public Task WriteAsync(DraftQueueState state, CancellationToken ct) { Saved = JsonSerializer.SerializeToUtf8Bytes(state, ApiJson.Options); return Task.CompletedTask; }
    }

    /// <summary>
    /// Wraps the real upload as a delegate, so a test can pass either it or a wrapper that fails on
    /// purpose.
    /// </summary>
    static Func<DraftUpload, CancellationToken, Task<DraftReceipt>> Upload(ObbeLioApi api) => api.UploadDraftAsync;

    [Fact]
    public async Task A_queued_basket_draft_is_pumped_to_the_server_and_acknowledged()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var store = new QueueStore();
        var draft = Guid.NewGuid();
        // The draft is queued by one outbox and sent by another, so the send relies only on what
        // was stored.
        await new DraftOutbox(Owner, store).QueueBasketAsync(draft, [Tea], "", operationId: Guid.NewGuid());
        // A new outbox reads the stored queue, as after a restart.
        var outbox = new DraftOutbox(Owner, store);
        await outbox.PumpAsync(Owner, Upload(api));
        var status = await outbox.StatusAsync();
        Assert.Equal((0, 0), (status.Pending, status.Conflicts));
        Assert.NotNull(status.LastSyncedAt);
        // The first accepted upload makes version 1 on the server, holding the quantity of 2.
        Assert.Equal((1, 2m), (server.Draft(draft)!.Value.Version, server.Draft(draft)!.Value.Payload.Lines[0].Quantity));

        // The next save of the same draft is sent on the acknowledged version.
        await outbox.QueueBasketAsync(draft, [Tea with { Quantity = 3 }], "", operationId: Guid.NewGuid());
        // The second save is queued on the first outbox and pumped by a third. The server reaching
        // version 2 with quantity 3 shows the acknowledged version 1 was kept in the store.
        await new DraftOutbox(Owner, store).PumpAsync(Owner, Upload(api));
        Assert.Equal((2, 3m), (server.Draft(draft)!.Value.Version, server.Draft(draft)!.Value.Payload.Lines[0].Quantity));
    }

    [Fact]
    public async Task A_version_conflict_is_kept_for_review_and_saved_as_a_copy()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var draft = Guid.NewGuid();
        // Another device saved this draft first.
        await api.UploadDraftAsync(new(Guid.NewGuid(), draft, 0, new("basket", [Tea], "other till")), default);
        var outbox = new DraftOutbox(Owner, new QueueStore());
        var first = Guid.NewGuid();
        await outbox.QueueBasketAsync(draft, [Tea with { Quantity = 5 }], "", operationId: first);
        // The outbox's first save meets the server's copy and is kept as a conflict.
        await outbox.PumpAsync(Owner, Upload(api));
        // A later save of the draft waits with it instead of meeting the same conflict.
        await outbox.QueueBasketAsync(draft, [Tea with { Quantity = 6 }], "", operationId: Guid.NewGuid());
        var sent = server.Requests.Count;
        await outbox.PumpAsync(Owner, Upload(api));
        // An unchanged request count shows the pump sent nothing while the draft's conflict is
        // unresolved.
        Assert.Equal(sent, server.Requests.Count);
        Assert.Equal((1, 1), ((await outbox.StatusAsync()).Pending, (await outbox.StatusAsync()).Conflicts));
        // Only the first operation is in conflict; the later save counts as pending.
        Assert.Equal(first, Assert.Single(await outbox.ConflictsAsync()).OperationId);

        // Saving the conflict as a copy returns a new draft id. After one more pump nothing is
        // pending or in conflict.
        var copy = await outbox.SaveConflictAsCopyAsync(first);
        await outbox.PumpAsync(Owner, Upload(api));
        Assert.Equal((0, 0), ((await outbox.StatusAsync()).Pending, (await outbox.StatusAsync()).Conflicts));
        // The server's draft keeps the other device's note, and the copy starts at version 1 with
        // quantity 6, the later waiting save.
        Assert.Equal("other till", server.Draft(draft)!.Value.Payload.Note);
        Assert.Equal((1, 6m), (server.Draft(copy)!.Value.Version, server.Draft(copy)!.Value.Payload.Lines[0].Quantity));
    }

    [Fact]
    public async Task A_replayed_operation_is_not_queued_or_applied_twice()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var outbox = new DraftOutbox(Owner, new QueueStore());
        var (draft, operation) = (Guid.NewGuid(), Guid.NewGuid());
        await outbox.QueueBasketAsync(draft, [Tea], "", operationId: operation);
        // Queuing the same operation id with the same content again adds nothing. The same id with
        // different content throws.
        await outbox.QueueBasketAsync(draft, [Tea], "", operationId: operation);
        Assert.Equal(1, (await outbox.StatusAsync()).Pending);
        await Assert.ThrowsAsync<InvalidOperationException>(() => outbox.QueueBasketAsync(draft, [Tea with { Quantity = 9 }], "", operationId: operation));

        // The server applies the upload but its answer is lost: the retry repeats the same
        // operation, which the server replays instead of applying again.
        await Assert.ThrowsAsync<HttpRequestException>(() => outbox.PumpAsync(Owner, async (upload, ct) =>
        {
            await api.UploadDraftAsync(upload, ct);
            throw new HttpRequestException("connection reset");
        }));
        await outbox.QueueBasketAsync(draft, [Tea], "", operationId: operation);
        await outbox.PumpAsync(Owner, Upload(api));
        // Version 1 after the retry shows the repeated operation was not applied a second time.
        Assert.Equal(1, server.Draft(draft)!.Value.Version);
        Assert.Equal(0, (await outbox.StatusAsync()).Pending);
        // Once acknowledged, the same operation is not queued again.
        await outbox.QueueBasketAsync(draft, [Tea], "", operationId: operation);
        Assert.Equal(0, (await outbox.StatusAsync()).Pending);
        // The outbox only pumps for its own owner; a different owner is refused with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => outbox.PumpAsync(new DraftOwner(2, 7), Upload(api)));
    }

    static readonly byte[] Installer = Encoding.UTF8.GetBytes("MZ installer bytes");

    /// <summary>Publishes a release feed signed with key, as the vendor does.</summary>
    static void PublishRelease(ObbeLioServer server, RSA key, string version, string url = "downloads/ObbeLio-setup.exe", byte[]? installer = null)
    {
        // The release record holds the hex SHA-256 of the installer bytes given, or of Installer
        // by default. Its serialised bytes are what gets signed.
        var release = JsonSerializer.SerializeToUtf8Bytes(new UpdateRelease(version, url, Convert.ToHexString(SHA256.HashData(installer ?? Installer)), "Faster payroll"), ApiJson.Options);
        // Signs with RSA, SHA-256 and PKCS#1 v1.5 padding.
        var signature = key.SignData(release, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The feed is a JSON envelope with the release bytes and the signature, each in base64.
        server.Publish("updates/windows/release.json", JsonSerializer.SerializeToUtf8Bytes(new { release = Convert.ToBase64String(release), signature = Convert.ToBase64String(signature) }));
        // The real Installer bytes are always published, so passing other bytes above leaves a
        // signed digest that the download cannot match.
        server.Publish("downloads/ObbeLio-setup.exe", Installer);
    }

    [Fact]
    public async Task A_signed_release_is_accepted_and_its_installer_downloaded_once_it_matches()
    {
        using var key = RSA.Create(3072);
        var server = new ObbeLioServer();
        PublishRelease(server, key, "1.5.0");
        // The checker is given the origin, the public half of the signing key as PEM, and the stub
        // server.
        using var updates = new SoftwareUpdates(Harness.Origin, key.ExportSubjectPublicKeyInfoPem(), server);
        var release = await updates.CheckAsync(default);
        Assert.Equal(new Version(1, 5, 0), SoftwareUpdates.ParseVersion(release.Version));
        Assert.Equal("Faster payroll", release.Notes);
        var folder = Path.Combine(Path.GetTempPath(), "obbelio-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var path = await updates.DownloadAsync(release, folder, default);
            Assert.Equal(Installer, await File.ReadAllBytesAsync(path));
            // The download folder holds exactly the one installer file, which the finally block
            // then deletes along with the folder.
            Assert.Equal([path], Directory.GetFiles(folder));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData("foreign-key")]
    [InlineData("rollback")]
    public async Task A_release_signed_with_another_key_or_older_than_one_seen_is_refused(string fault)
    {
        using var key = RSA.Create(3072);
        using var other = RSA.Create(3072);
        var server = new ObbeLioServer();
        using var updates = new SoftwareUpdates(Harness.Origin, key.ExportSubjectPublicKeyInfoPem(), server);
        if (fault == "rollback")
        {
            PublishRelease(server, key, "1.5.0");
            // In the rollback case, 1.5.0 is accepted first so this checker has already seen it.
            await updates.CheckAsync(default);
        }
        // Rollback republishes an older 1.4.0 with the right key; the other case signs it with a
        // different key. Both checks throw InvalidDataException.
        PublishRelease(server, fault == "rollback" ? key : other, "1.4.0");
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.CheckAsync(default));
    }

    [Theory]
    [InlineData("https://downloads.example/ObbeLio-setup.exe", false)]
    [InlineData("downloads/ObbeLio-setup.exe", true)]
    public async Task An_installer_from_elsewhere_or_not_matching_the_signed_digest_is_refused(string url, bool tampered)
    {
        using var key = RSA.Create(3072);
        var server = new ObbeLioServer();
        // One row points the installer at an absolute address off the origin. The other signs the
        // digest of different bytes than those published.
        PublishRelease(server, key, "1.5.0", url, tampered ? Encoding.UTF8.GetBytes("what was signed") : null);
        using var updates = new SoftwareUpdates(Harness.Origin, key.ExportSubjectPublicKeyInfoPem(), server);
        // The check itself succeeds in both rows; only the download is refused.
        var release = await updates.CheckAsync(default);
        var folder = Path.Combine(Path.GetTempPath(), "obbelio-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(release, folder, default));
            // A release the check did not return is not downloaded at all.
            await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAsync(release with { Sha256 = new string('0', 64) }, folder, default));
            // The folder may not exist at all; if it does, it must hold no file.
            Assert.Empty(Directory.Exists(folder) ? Directory.GetFiles(folder) : []);
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task A_help_article_is_listed_and_opened_and_an_invalid_key_refused()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var found = await api.KnowledgeArticlesAsync("recording overtime", default);
        var summary = Assert.Single(found.Articles);
        var article = await api.KnowledgeArticleAsync(summary.Key, default);
        Assert.Equal(summary.Title, article.Title);
        // At least one section of the opened article has steps.
        Assert.Contains(article.Sections, s => s.Steps?.Count > 0);
        var sent = server.Requests.Count;
        // Assert.Throws, not ThrowsAsync, shows the bad key is refused synchronously, before a
        // task exists. The unchanged request count shows nothing reached the server.
        Assert.Throws<ArgumentException>(() => { _ = api.KnowledgeArticleAsync("../session", default); });
        Assert.Equal(sent, server.Requests.Count);
    }
}
