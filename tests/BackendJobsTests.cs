using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Oblerio.Tests;

[Collection("backend")]
public sealed class BackendJobsTests
{
    [Fact]
    public async Task Cleanup_command_and_summary_make_text_from_their_input_within_the_quota()
    {
        await BackendFixture.SignInNew();
        Assert.Equal("I deployed it to Kubernetes.", await Api.Cleanup("um I deployed it to kubernetes", Tone.Casual, false, ["Kubernetes"]));
        Assert.Equal("HELLO THERE", await Api.Command("hello there", "make this upper case", [], null));
        var summary = await Api.Summary("We shipped the new release today. Next we fix bugs. Then we rest. Later more.", "en");
        Assert.Equal(new Summary("We shipped the new release", "We shipped the new release today. Next we fix bugs. Then we rest."), summary);
        // 6 words from the cleanup plus 2 from the command gives 8.
        Assert.Equal(8, (await Api.Me()).Usage.Used);

        var empty = await Assert.ThrowsAsync<ApiException>(() => Api.Summary(" ", null));
        Assert.Equal("empty_transcript", empty.Code);
        var quota = await Assert.ThrowsAsync<ApiException>(() => Api.Cleanup(string.Join(' ', Enumerable.Repeat("word", 2000)), Tone.Neutral, false, []));
        Assert.True(quota.QuotaExceeded);
        Assert.Equal(8, (await Api.Me()).Usage.Used);
    }

    [Fact]
    public async Task Referral_counts_a_redeemed_code_and_refuses_own_unknown_and_second_codes()
    {
        await BackendFixture.SignInNew();
        var first = Session.Token;
        var code = (await Api.Referral()).Code;
        Assert.Equal("own_code", (await Assert.ThrowsAsync<ApiException>(() => Api.RedeemReferral(code))).Code);

        await BackendFixture.SignInNew();
        var unknown = await Assert.ThrowsAsync<ApiException>(() => Api.RedeemReferral("NO-SUCH"));
        Assert.Equal((HttpStatusCode.NotFound, "invalid_code"), (unknown.Status, unknown.Code));
        // Redeeming grants nothing, so the returned account is still on the free plan.
        Assert.Equal("free", (await Api.RedeemReferral(code)).Plan);
        Assert.Equal("already_redeemed", (await Assert.ThrowsAsync<ApiException>(() => Api.RedeemReferral(code))).Code);
        // Deleting the second account removes it and its tokens, but its id stays in the first
        // account's Joined list.
        await Api.DeleteAccount();

        // The first account's token was never removed, so restoring it signs that account back in.
        Session.Token = first;
        var referral = await Api.Referral();
        // Joined 1 and Active 0 because the redeemer was deleted; MonthsEarned is min(1, 12) = 1;
        // CanRedeem is true because the first account never redeemed a code.
        Assert.Equal((1, 0, 1, true), (referral.Joined, referral.Active, referral.MonthsEarned, referral.CanRedeem));
    }

    [Fact]
    public async Task Style_examples_save_list_and_clear()
    {
        await BackendFixture.SignInNew();
        await Api.SaveStyle("gonna ship it", "going to ship it");
        var example = Assert.Single(await Api.StyleExamples());
        Assert.Equal(("gonna ship it", "going to ship it"), (example.Original, example.Edited));
        await Assert.ThrowsAsync<ApiException>(() => Api.SaveStyle("", "edited"));
        await Api.ClearStyle();
        Assert.Empty(await Api.StyleExamples());
    }

    [Fact]
    public async Task Privacy_counts_logs_and_snippets_and_no_logs_once_cleared()
    {
        var account = await BackendFixture.SignInNew();
        await Api.SaveSnippets([new("1", "my address", "1 Main Street")]);
        // The first two logs fall on day 3 (seconds divided by 86400 and floored) and the third on
        // day 5, so there are two distinct usage days. All three logs count, whatever their
        // source.
        await Api.UploadLogs([new("a", 86400 * 3 + 10, 12, 4.5, "casual", "dictation"), new("b", 86400 * 3 + 20, 8, 2, "casual", "dictation"), new("c", 86400 * 5, 3, 1, "formal", "command")]);
        var privacy = await Api.GetPrivacy();
        Assert.Equal((account.Email, 1, 3, 2), (privacy.Email, privacy.Snippets, privacy.DictationLogs, privacy.UsageDays));

        await Api.ClearLogs();
        privacy = await Api.GetPrivacy();
        // Clearing logs leaves the snippet count alone.
        Assert.Equal((1, 0, 0), (privacy.Snippets, privacy.DictationLogs, privacy.UsageDays));
    }

    [Fact]
    public async Task Billing_gives_urls_and_takes_no_payment()
    {
        await BackendFixture.SignInNew();
        Assert.True(Uri.IsWellFormedUriString(await Api.CheckoutUrl("pro"), UriKind.Absolute));
        Assert.True(Uri.IsWellFormedUriString(await Api.BillingPortalUrl(), UriKind.Absolute));
        Assert.Equal("free", (await Api.Me()).Plan);
    }
}
