using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Oblerio.Tests;

[Collection("backend")]
public sealed class SignInTests(BackendFixture backend)
{
    [Theory]
    [InlineData(SignInProvider.Google)]
    [InlineData(SignInProvider.Apple)]
    public async Task Sign_in_ends_in_the_account_of_the_new_token(SignInProvider provider)
    {
        var account = await BackendFixture.SignInNew(provider);

        Assert.NotNull(Session.Token);
        Assert.Equal(account, await Api.Me());
        Assert.Equal("free", account.Plan);
        Assert.StartsWith(provider.ToString().ToLowerInvariant(), account.Email);
    }

    [Fact]
    public async Task A_401_throws_signed_out_and_clears_the_token()
    {
        Session.Token = "not-a-token";
        var unknown = await Assert.ThrowsAsync<ApiException>(Api.Me);
        Assert.True(unknown.SignedOut);
        Assert.Null(Session.Token);

        await BackendFixture.SignInNew();
        // Deleting the account also removes all of its tokens, so the next call is refused with
        // 401 even though Session.Token still holds one.
        await Api.DeleteAccount();
        var deleted = await Assert.ThrowsAsync<ApiException>(Api.Snippets);
        Assert.True(deleted.SignedOut);
        Assert.Equal("signed_out", deleted.Code);
        Assert.Null(Session.Token);
    }

    [Fact]
    public async Task Snippets_save_whole_and_an_empty_trigger_saves_nothing()
    {
        await BackendFixture.SignInNew();
        Snippet[] set = [new("1", "my address", "1 Main Street"), new("2", "my sign-off", "Best,\nAoife")];
        Assert.Equal(set, await Api.SaveSnippets(set));
        Assert.Equal(set, await Api.Snippets());

        // One whitespace-only trigger rejects the whole list. The stored snippets are replaced
        // only on success, so the earlier set remains.
        var error = await Assert.ThrowsAsync<ApiException>(() => Api.SaveSnippets([set[0], new("3", " ", "text")]));
        Assert.Equal(HttpStatusCode.BadRequest, error.Status);
        Assert.Equal("invalid_snippet", error.Code);
        Assert.Equal(set, await Api.Snippets());
    }

    [Fact]
    public async Task Telemetry_takes_a_batch_as_Flush_sends_it_and_refuses_an_empty_one()
    {
        // The body Telemetry.Flush sends: platform, version and the queued events.
        await Api.SendTelemetry(new { platform = "windows", version = "1.0.0", events = new[] { new { kind = "timing", name = "dictation-test", ms = 1200, words = 12 } } });
        Assert.Contains(backend.Store.Telemetry, e => e.GetProperty("name").GetString() == "dictation-test");

        await Assert.ThrowsAsync<HttpRequestException>(() => Api.SendTelemetry(new { platform = "windows", version = "1.0.0", events = new object[0] }));
    }
}
