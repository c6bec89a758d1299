/*
 * Drives the update checker and the license manager against an in-process HttpMessageHandler, so a
 * lambda answers every HTTP exchange instead of a network. Each test writes an answer function,
 * wraps it in Handler and gives that to a fresh HttpClient. Handler records each request path, so
 * a test can assert which endpoints were called and which were not. License tests pair this with
 * MemoryStore, a dictionary-backed ISecretStore that a test can preload or inspect. Every license
 * test calls LoadAsync before any trial or activation call.
 */
using System.Net;
using System.Text;
using NeonTrail.Licensing;
using NeonTrail.Updates;

namespace NeonTrail.Tests;

public class ServiceTests
{
    /// <summary>
    /// Handler answers every request in-process, so nothing listens at this loopback address.
    /// </summary>
    private static readonly Uri Base = new("http://127.0.0.1:5080/");

    /// <summary>Answers each request from the test's own function, and keeps the paths asked for.</summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Holds only the absolute path of each request, without host or query, in the order the
        /// requests arrived.
        /// </summary>
        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The path is recorded before answer runs, so a request still shows up here even when
            // the answer function throws.
            Paths.Add(request.RequestUri!.AbsolutePath);
            // Wraps the synchronous answer in a completed task; if answer throws, the exception
            // leaves SendAsync and reaches the code calling the HttpClient.
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// Reading an unknown account gives null through GetValueOrDefault, and deleting one does
    /// nothing, so a test can start from an empty store.
    /// </summary>
    private sealed class MemoryStore : ISecretStore
    {
        public Dictionary<string, string> Values { get; } = [];
        public string? Read(string account) => Values.GetValueOrDefault(account);
        public void Write(string account, string value) => Values[account] = value;
        public void Delete(string account) => Values.Remove(account);
    }

    /// <summary>
    /// Gives 200 OK with a UTF-8 JSON body; the text is sent exactly as given, so a test can pass
    /// malformed JSON.
    /// </summary>
    private static HttpResponseMessage Json(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>Refuses like the stand-in in stubs/, with the trial status answer given.</summary>
    private static HttpResponseMessage Refuse(HttpRequestMessage request, HttpResponseMessage trialStatus) =>
        request.RequestUri!.AbsolutePath switch
        {
            "/api/trial/status" => trialStatus,
            "/api/trial/start" => Json("{\"status\":\"unavailable\"}"),
            _ => new HttpResponseMessage(HttpStatusCode.Forbidden),
        };

    /// <summary>
    /// The device hash comes from a fixed machine id, so it is the same on every run; store and
    /// base address fall back to fresh defaults when not given.
    /// </summary>
    private static LicenseManager Manager(Handler handler, MemoryStore? store = null, Uri? baseUrl = null) =>
        new(store ?? new MemoryStore(), new HttpClient(handler), new ServiceConfig(baseUrl ?? Base, Convert.ToBase64String(new byte[32]), "1.3.3"),
            () => DeviceHash.FromMachineId("test-machine"));

    /// <summary>
    /// Runs one check to completion and returns the checker, so the test can read Status, the
    /// offered version and the download link.
    /// </summary>
    private static async Task<UpdateChecker> Check(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var checker = new UpdateChecker(new HttpClient(new Handler(answer)), new ServiceConfig(Base, "", "1.3.3"));
        await checker.CheckAsync();
        return checker;
    }

    [Fact]
    public async Task UpdateCheckComparesWithTheRunningVersion()
    {
        // 1.10.0 is newer than 1.3.3 only when the parts are compared as numbers (10 > 3);
        // compared as text, "1.10.0" sorts before "1.3.3", so this case rules out a string
        // comparison.
        var newer = await Check(_ => Json("{\"version\":\"1.10.0\",\"url\":\"https://example.com/get\"}"));
        Assert.Equal(UpdateStatus.Available, newer.Status);
        Assert.Equal("1.10.0", newer.AvailableVersion);
        Assert.Equal(new Uri("https://example.com/get"), newer.DownloadUrl);

        // An equal version and an older version both give Current, never Available.
        Assert.Equal(UpdateStatus.Current, (await Check(_ => Json("{\"version\":\"1.3.3\"}"))).Status);
        Assert.Equal(UpdateStatus.Current, (await Check(_ => Json("{\"version\":\"1.2.9\"}"))).Status);
    }

    [Fact]
    public async Task FailedUpdateCheckGoesBackToIdle()
    {
        // Four kinds of failure: an error status, truncated JSON, a version that does not parse,
        // and an exception from the transport; each one leaves Status at Idle.
        Assert.Equal(UpdateStatus.Idle, (await Check(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError))).Status);
        Assert.Equal(UpdateStatus.Idle, (await Check(_ => Json("{\"version\":"))).Status);
        Assert.Equal(UpdateStatus.Idle, (await Check(_ => Json("{\"version\":\"soon\"}"))).Status);
        Assert.Equal(UpdateStatus.Idle, (await Check(_ => throw new HttpRequestException())).Status);
    }

    [Fact]
    public async Task RefusedServiceLeavesActivationRequired()
    {
        // Trial status reports enabled false, so no trial is offered; the final assertion shows
        // the start endpoint is never called, even though StartTrialAsync is.
        var handler = new Handler(request => Refuse(request, Json("{\"enabled\":false}")));
        var license = Manager(handler);

        await license.LoadAsync();
        await license.StartTrialAsync();

        Assert.Equal(LicenseState.ActivationRequired, license.State);
        Assert.False(license.CanUseTrail);
        Assert.False(license.TrialAvailable);
        Assert.Null(license.TrialMessage);
        Assert.DoesNotContain("/api/trial/start", handler.Paths);
    }

    [Fact]
    public async Task ActivationErrorsShowTheirMessages()
    {
        var license = Manager(new Handler(request => Refuse(request, Json("{\"enabled\":false}"))));
        await license.LoadAsync();

        // A key made only of spaces gets the prompt to enter a key, not the activation failure
        // message.
        license.LicenseKey = "   ";
        await license.ActivateAsync();
        Assert.Equal("Enter your license key and try again.", license.ErrorMessage);
        Assert.Equal(LicenseState.Error, license.State);

        // Activation uses a path other than the two trial paths, so Refuse answers 403, and that
        // shows the general activation failure message.
        license.LicenseKey = "NT-1234";
        await license.ActivateAsync();
        Assert.StartsWith("We couldn’t activate this PC.", license.ErrorMessage);
        Assert.Equal(LicenseState.Error, license.State);
    }

    [Fact]
    public async Task ClaimedOrUnavailableTrialShowsTheClaimedMessage()
    {
        // A 404 from trial status is enough for the trial to count as claimed and for the claimed
        // message to appear.
        var claimed = Manager(new Handler(request => Refuse(request, new HttpResponseMessage(HttpStatusCode.NotFound))));
        await claimed.LoadAsync();
        await claimed.LoadTrialAvailabilityAsync();
        await claimed.StartTrialAsync();
        Assert.True(claimed.TrialClaimed);
        Assert.Equal(LicenseManager.TrialClaimedMessage, claimed.TrialMessage);

        // Here the trial is offered, but the start call answers unavailable; the manager then
        // shows the claimed message and withdraws the offer.
        var offered = Manager(new Handler(request => Refuse(request, Json("{\"enabled\":true}"))));
        await offered.LoadAsync();
        await offered.LoadTrialAvailabilityAsync();
        await offered.StartTrialAsync();
        Assert.False(offered.TrialAvailable);
        Assert.Equal(LicenseManager.TrialClaimedMessage, offered.TrialMessage);
        Assert.False(offered.CanUseTrail);
    }

    [Fact]
    public async Task WithoutServiceNothingIsSent()
    {
        var handler = new Handler(_ => throw new InvalidOperationException("no request expected"));
        // With a null base address, activation sends no request and ends in Error with the usual
        // message instead of throwing.
        var license = new LicenseManager(new MemoryStore(), new HttpClient(handler), new ServiceConfig(null!, "", "1.3.3"), () => "device");

        await license.LoadAsync();
        license.LicenseKey = "NT-1234";
        await license.ActivateAsync();

        Assert.Empty(handler.Paths);
        Assert.Equal(LicenseState.Error, license.State);
        Assert.StartsWith("We couldn’t activate this PC.", license.ErrorMessage);
    }

    [Fact]
    public async Task StoredTokenThatFailsTheCheckIsDeleted()
    {
        var store = new MemoryStore();
        // The preloaded token consists of three dot-separated parts, and the service refuses it;
        // the license key is stored next to it.
        store.Write("activation-token", "a.b.c");
        store.Write("license-key", "NT-1234");
        var license = Manager(new Handler(request => Refuse(request, Json("{\"enabled\":false}"))), store);

        await license.LoadAsync();

        // Only the token is removed: the key stays in the store and is loaded back into
        // LicenseKey.
        Assert.False(store.Values.ContainsKey("activation-token"));
        Assert.Equal("NT-1234", license.LicenseKey);
        Assert.Equal(LicenseState.ActivationRequired, license.State);
    }
}
