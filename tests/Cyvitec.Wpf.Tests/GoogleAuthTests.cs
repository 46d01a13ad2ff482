using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Wpf;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyvitec.Wpf.Tests;

public class GoogleAuthTests
{
    /// <summary>
    /// Holds only client_id, so no client secret is expected in the exchange.
    /// </summary>
    static readonly JObject Client = new JObject { ["client_id"] = "local-test.apps.googleusercontent.com" };

    /// <summary>
    /// S256 is the base64url SHA-256 of the verifier, checked here against a known verifier and
    /// challenge pair.
    /// </summary>
    [Fact]
    public void ChallengeMatchesRfc7636Vector() =>
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", GoogleAuth.Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));

    /// <summary>
    /// Drives the loopback listener like a browser: the consent URL is read, then requests are
    /// sent to its redirect_uri on 127.0.0.1.
    /// </summary>
    static Task<string> SignIn(Func<Uri, Uri, string, Task> browser, Func<IReadOnlyDictionary<string, string>, Task<string>> exchange, CancellationToken cancel, JObject client = null) =>
        GoogleAuth.SignIn(client ?? Client, cancel, consent =>
        {
            var query = System.Web.HttpUtility.ParseQueryString(consent.Query);
            Assert.Equal("S256", query["code_challenge_method"]);
            var redirect = new Uri(query["redirect_uri"]);
            Assert.Equal("127.0.0.1", redirect.Host);
            Assert.NotEqual(0, redirect.Port);
            // The browser runs on its own task, so the consent callback returns at once and SignIn
            // can serve the browser's requests while it waits.
            _ = Task.Run(() => browser(consent, redirect, query["state"]));
            return Task.CompletedTask;
        }, exchange);

    [Fact]
    public async Task LoopbackRejectsWrongStateThenExchangesCodeWithItsVerifier()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        string challenge = null; var answers = new List<HttpStatusCode>(); IReadOnlyDictionary<string, string> sent = null;
        string token = await SignIn(async (consent, redirect, state) =>
        {
            // Kept so the verifier sent in the exchange can be checked against it.
            challenge = System.Web.HttpUtility.ParseQueryString(consent.Query)["code_challenge"];
            // A connection dropped before any request must not end or block the wait.
            using (var dropped = new System.Net.Sockets.TcpClient()) await dropped.ConnectAsync(redirect.Host, redirect.Port);
            using var browser = new HttpClient();
            // A wrong state and a missing state are both answered 400 without ending the wait;
            // only the matching state completes it.
            using (var wrong = await browser.GetAsync(redirect + "?state=wrong&code=stolen")) answers.Add(wrong.StatusCode);
            using (var missing = await browser.GetAsync(redirect + "?code=stolen")) answers.Add(missing.StatusCode);
            using (var right = await browser.GetAsync(redirect + "?state=" + Uri.EscapeDataString(state) + "&code=real-code")) answers.Add(right.StatusCode);
        }, body => { sent = body; return Task.FromResult("id-token"); }, cancel.Token);
        // The result is whatever the exchange delegate returned.
        Assert.Equal("id-token", token);
        Assert.Equal(new[] { HttpStatusCode.BadRequest, HttpStatusCode.BadRequest, HttpStatusCode.OK }, answers);
        Assert.Equal("real-code", sent["code"]);
        // The exchange must send the verifier whose challenge appeared in the consent URL.
        Assert.Equal(challenge, GoogleAuth.Challenge(sent["code_verifier"]));
        Assert.Equal("authorization_code", sent["grant_type"]);
        Assert.False(sent.ContainsKey("client_secret"));
    }

    [Fact]
    public async Task DeniedConsentFailsWithoutExchange()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        bool exchanged = false;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SignIn(async (consent, redirect, state) =>
        {
            using var browser = new HttpClient();
            // A matching state carrying error=access_denied ends sign-in with that error and no
            // exchange.
            using var denied = await browser.GetAsync(redirect + "?state=" + Uri.EscapeDataString(state) + "&error=access_denied");
        }, body => { exchanged = true; return Task.FromResult("id-token"); }, cancel.Token));
        Assert.Contains("access_denied", error.Message);
        Assert.False(exchanged);
    }

    [Fact]
    public async Task ClientSecretIsSentAndCancellationEndsTheWait()
    {
        using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            IReadOnlyDictionary<string, string> sent = null;
            await SignIn(async (consent, redirect, state) =>
            {
                using var browser = new HttpClient();
                using var right = await browser.GetAsync(redirect + "?state=" + Uri.EscapeDataString(state) + "&code=c");
            }, body => { sent = body; return Task.FromResult("t"); }, cancel.Token,
                new JObject { ["client_id"] = "id", ["client_secret"] = "desktop-secret" });
            // A client_secret in the client JSON is passed on to the exchange.
            Assert.Equal("desktop-secret", sent["client_secret"]);
        }
        // The browser never calls back, so only the 200 ms cancellation can end SignIn.
        using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SignIn((consent, redirect, state) => Task.CompletedTask,
                body => Task.FromResult("t"), cancel.Token));
    }

    [Fact]
    public async Task MissingClientIdIsRefused() =>
        await Assert.ThrowsAsync<InvalidOperationException>(() => GoogleAuth.SignIn(new JObject(), CancellationToken.None, _ => Task.CompletedTask, _ => Task.FromResult("t")));
}
