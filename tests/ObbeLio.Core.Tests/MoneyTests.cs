using ObbeLio.Core;
using ObbeLio.Stubs;

namespace ObbeLio.Core.Tests;

/// <summary>Dalnomex Pay as the app's ReviewMoney and NativeCommands.SendMoney/CheckMoney call it.</summary>
public class MoneyTests
{
    [Fact]
    public async Task A_salary_payment_is_reviewed_sent_with_the_payment_password_and_read_back()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var workspace = await api.DalnomexWorkspaceAsync(default);
        Assert.True(workspace.Permissions.Prepare && workspace.Salary is { PricingReady: true, Frozen: false });
        var slips = workspace.Payslips.Select(p => p.Id).Order().ToList();

        var review = await api.DalnomexReviewAsync(new DalnomexReviewRequest("salary", Slips: slips), default);
        Assert.Equal(workspace.Payslips.Sum(p => p.Net), review.Net);
        Assert.Equal(review.Net + review.Fee, review.Total);
        Assert.Equal(slips.Count, review.Items.Count);

        var operation = Guid.NewGuid();
        var receipt = await api.DalnomexCommandAsync(review.Quote, true, server.PaymentPassword, operation, default);
        Assert.Equal(operation.ToString(), server.Requests.Last().Headers["Idempotency-Key"]);
        // Nothing has left the account yet, so the app keeps its pending marker.
        Assert.Equal((false, "PENDING"), (receipt.Confirmed, receipt.State));
        Assert.False((await api.DalnomexOperationAsync(operation, default)).Confirmed);
        // The unsent payment is held back from the salary money.
        var held = (await api.DalnomexWorkspaceAsync(default)).Salary;
        Assert.Equal((workspace.Salary.Available - review.Total, review.Total), (held.Available, held.Reserved));

        server.SendPayment(operation);
        var sent = await api.DalnomexOperationAsync(operation, default);
        Assert.Equal((true, "SETTLED", "batch"), (sent.Confirmed, sent.State, sent.Kind));
        var batch = await api.DalnomexBatchAsync(sent.Id, default);
        Assert.Equal(review.Total, batch.Total);
        Assert.All(batch.Items, item => Assert.Equal("SETTLED", item.State));
        var after = await api.DalnomexWorkspaceAsync(default);
        Assert.Equal(batch.Reference, Assert.Single(after.Batches).Reference);
        Assert.Empty(after.Payslips);
        Assert.Equal((workspace.Salary.Available - review.Total, 0m), (after.Salary.Available, after.Salary.Reserved));
    }

    [Fact]
    public async Task A_wrong_payment_password_is_refused_and_an_unsent_payment_is_cancelled()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        var review = await api.DalnomexReviewAsync(new DalnomexReviewRequest("withdraw", 1500m, "MTN MoMo", "0961234567", "Ada Banda"), default);

        var refused = await Assert.ThrowsAsync<ApiException>(() => api.DalnomexCommandAsync(review.Quote, true, "guess", Guid.NewGuid(), default));
        Assert.Equal((422, "invalid_payment_password"), (refused.StatusCode, refused.Code));
        Assert.Empty((await api.DalnomexWorkspaceAsync(default)).Withdrawals);

        var operation = Guid.NewGuid();
        Assert.False((await api.DalnomexCommandAsync(review.Quote, true, server.PaymentPassword, operation, default)).Confirmed);
        var cancelled = await api.DalnomexCancelUnsentAsync(operation, default);
        Assert.Equal((true, "CANCELLED"), (cancelled.Confirmed, cancelled.State));
        var workspace = await api.DalnomexWorkspaceAsync(default);
        Assert.Equal("CANCELLED", Assert.Single(workspace.Withdrawals).State);
        Assert.Equal((12500m, 0m), (workspace.Retail.Available, workspace.Retail.Reserved));
        Assert.Throws<InvalidOperationException>(() => server.SendPayment(operation));

        // A salary payment cancelled unsent gives its payslips back.
        var salary = await api.DalnomexReviewAsync(new DalnomexReviewRequest("salary", Slips: workspace.Payslips.Select(p => p.Id).ToList()), default);
        var paying = Guid.NewGuid();
        await api.DalnomexCommandAsync(salary.Quote, true, server.PaymentPassword, paying, default);
        Assert.Empty((await api.DalnomexWorkspaceAsync(default)).Payslips);
        await api.DalnomexCancelUnsentAsync(paying, default);
        var after = await api.DalnomexWorkspaceAsync(default);
        Assert.Equal((workspace.Payslips.Count, workspace.Salary.Available), (after.Payslips.Count, after.Salary.Available));
    }

    [Fact]
    public async Task A_funding_waits_for_the_payer_and_a_withdrawal_waits_for_its_approval()
    {
        var server = new ObbeLioServer();
        var (api, _) = await Harness.SignedIn(server);
        // As MoveMoneyAsync asks: funding never pays at once; a withdrawal does only for an approver.
        var fund = await api.DalnomexReviewAsync(new DalnomexReviewRequest("fund", 20000m, "Airtel Money", "0971234567", "Ada Banda"), default);
        Assert.Equal((20000m, 0m), (fund.Total, fund.Fee));
        var funding = Guid.NewGuid();
        var added = await api.DalnomexCommandAsync(fund.Quote, false, server.PaymentPassword, funding, default);
        Assert.Equal((false, "funding"), (added.Confirmed, added.Kind));

        var withdraw = await api.DalnomexReviewAsync(new DalnomexReviewRequest("withdraw", 800m, "MTN MoMo", "0961234567", "Ada Banda"), default);
        var requested = await api.DalnomexCommandAsync(withdraw.Quote, false, server.PaymentPassword, Guid.NewGuid(), default);
        Assert.Equal((true, "AWAITING_APPROVAL"), (requested.Confirmed, requested.State));
        var workspace = await api.DalnomexWorkspaceAsync(default);
        Assert.Equal((20000m, "PENDING"), (Assert.Single(workspace.Funding).Amount, workspace.Funding[0].State));
        var waiting = Assert.Single(workspace.Withdrawals);
        Assert.True(waiting.CanApprove);
        Assert.Equal(withdraw.Total, waiting.Total);
        Assert.Equal((20000m, withdraw.Total), (workspace.Salary.Pending, workspace.Retail.Reserved));

        // The workspace's Review button asks for the withdrawal by its id.
        var approval = await api.DalnomexReviewAsync(new DalnomexReviewRequest("WITHDRAWAL", Id: waiting.Id), default);
        Assert.Equal(waiting.Total, approval.Total);
        var approved = Guid.NewGuid();
        await api.DalnomexCommandAsync(approval.Quote, false, server.PaymentPassword, approved, default);
        server.SendPayment(approved);
        server.SendPayment(funding);
        workspace = await api.DalnomexWorkspaceAsync(default);
        Assert.Equal(("SETTLED", "SETTLED"), (workspace.Withdrawals[0].State, workspace.Funding[0].State));
        // Settled movements change the balances.
        Assert.Equal((48000m + 20000m, 12500m - withdraw.Total), (workspace.Salary.Available, workspace.Retail.Available));
        Assert.True((await api.DalnomexOperationAsync(funding, default)).Confirmed);
    }
}
