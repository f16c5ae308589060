/*
 * Runs the real NLPClient against NlpHub, which ASP.NET Core hosts in the same process.
 * InitializeAsync starts a fresh hub for each test, and DisposeAsync shuts it down. The client's
 * four handlers fill queues that the tests assert on. Because results arrive asynchronously, the
 * tests first poll with WaitFor. The tests cover constructor checks, repeated connect and
 * disconnect, interim, final and synth results, language changes, a failed stream and resuming
 * after the hub restarts.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SelroDex.NLP.Events;
using SelroDex.NLP.Models;
using SelroDex.NLP.Stubs;
using Xunit;

namespace SelroDex.NLP.Tests
{
  /// <summary>
  /// Drives the real NLPClient against the stand-in hub, hosted in-process on a port the system picks.
  /// </summary>
  public class NLPClientTests : IAsyncLifetime
  {
    /// <summary>
    /// Replaced in StreamResumesAfterReconnect, so DisposeAsync always disposes the host that is
    /// running now.
    /// </summary>
    private WebApplication hub;
    /// <summary>
    /// The address the host actually bound, with its real port, so a restarted hub can listen at
    /// the same place.
    /// </summary>
    private string url;

    /// <summary>
    /// Concurrent queues, so the handler callbacks can add and the test can read without a lock.
    /// </summary>
    private readonly ConcurrentQueue<Message> interim = new ConcurrentQueue<Message>();
    private readonly ConcurrentQueue<Message> final = new ConcurrentQueue<Message>();
    private readonly ConcurrentQueue<byte[][]> synth = new ConcurrentQueue<byte[][]>();
    private readonly ConcurrentQueue<StreamStatus> statuses = new ConcurrentQueue<StreamStatus>();

    public async Task InitializeAsync()
    {
      // Port 0 lets the system choose a free port, and after StartAsync, Urls reports the bound
      // address.
      hub = await StartHub("http://127.0.0.1:0");
      url = hub.Urls.First();
    }

    public async Task DisposeAsync()
    {
      await hub.DisposeAsync();
    }

    [Fact]
    public void CreateRejectsMissingUrlOrToken()
    {
      // The cases are null JSON, empty JSON, JSON without Url, and a valid Url with an empty
      // token.
      foreach (var (json, token) in new[] { (null, "token"), ("", "token"), ("{}", "token"), ($"{{\"Url\":\"{url}/nlp\"}}", "") })
      {
        // Assert.Throws matches the exact type, so the client must throw a plain Exception and not
        // a subclass.
        var ex = Assert.Throws<Exception>(() => new NLPClient(json, token, "en-US", "fr-FR", "fr-FR"));
        Assert.Equal("Unable to Create NLP Client, invalid service parameters or missing sessionToken.", ex.Message);
      }
    }

    [Fact]
    public async Task ConnectAndDisconnect()
    {
      var client = Create();
      await client.ConnectAsync();
      // Connecting a client that is already connected fails; disconnecting one that is already
      // disconnected fails below in the same way.
      var ex = await Assert.ThrowsAsync<Exception>(client.ConnectAsync);
      Assert.Equal("ConnectAsync: Failed to start connection.", ex.Message);

      await client.DisconnectAsync();
      ex = await Assert.ThrowsAsync<Exception>(client.DisconnectAsync);
      Assert.Equal("DisconnectAsync: Failed to stop connection.", ex.Message);
    }

    [Fact]
    public async Task StreamGivesInterimFinalAndSynthResults()
    {
      var client = await StartStreaming();
      await client.SendAudioAsync(Audio("hello world"));
      await client.SendAudioAsync(Audio("good morning"));
      // For each buffer the hub sends the synth result after the interim and final ones, so two
      // synth results mean both buffers are done.
      await WaitFor(() => synth.Count == 2);

      // "hello world" gives interim "hello" and then "hello world", one final "hello world", and
      // synth chunks "hello" and "world", which are joined with "|" below.
      Assert.Equal(new[] { "hello", "hello world", "good", "good morning" }, interim.Select(m => m.Text));
      Assert.Equal(new[] { "hello world", "good morning" }, final.Select(m => m.Text));
      Assert.All(interim.Concat(final), m => Assert.Equal(("en-US", "fr-FR"), (m.InputLanguage, m.OutputLanguage)));
      Assert.Equal(new[] { "hello|world", "good|morning" }, synth.Select(d => string.Join("|", d.Select(Encoding.UTF8.GetString))));

      await client.StopAudioAsync();
      // Starting queues exactly one Streaming and stopping queues one Disconnected.
      Assert.Equal(new[] { StreamStatus.Streaming, StreamStatus.Disconnected }, statuses);
      var ex = await Assert.ThrowsAsync<Exception>(client.StopAudioAsync);
      Assert.Equal("StopAudioAsync: Unable to stop audio, stream has not been started.", ex.Message);
    }

    [Fact]
    public async Task StreamErrorPaths()
    {
      // The empty input language shows the order of the checks: before connecting, the connection
      // error wins; after connecting, the language error appears.
      var client = Create("");
      var ex = await Assert.ThrowsAsync<Exception>(client.StartAudioAsync);
      Assert.Equal("StartAudioAsync: Disconnected from server, unable to start audio stream.", ex.Message);

      await client.ConnectAsync();
      ex = await Assert.ThrowsAsync<Exception>(client.StartAudioAsync);
      Assert.Equal("StartAudioAsync: Invalid input or output language.", ex.Message);
      // The failed start leaves no stream, so sending audio is refused.
      ex = await Assert.ThrowsAsync<Exception>(() => client.SendAudioAsync(Audio("hello")));
      Assert.Equal("SendAudioAsync: Unable to send audio, stream has not been started.", ex.Message);
    }

    [Fact]
    public async Task LanguageChangeWhileStreaming()
    {
      var client = await StartStreaming();
      await client.SendAudioAsync(Audio("hello"));
      // Waiting for the first final result keeps the results from "hello" under the old languages.
      await WaitFor(() => final.Count == 1);

      client.InputLanguage = "de-DE";
      client.OutputLanguage = "es-ES";
      await client.SendAudioAsync(Audio("good morning"));
      await WaitFor(() => final.Count == 2);
      // "hello" gave a single interim, so Skip(1) leaves exactly the results for "good morning",
      // which must carry the new languages.
      Assert.All(interim.Skip(1).Concat(final.Skip(1)), m => Assert.Equal(("de-DE", "es-ES"), (m.InputLanguage, m.OutputLanguage)));

      // A null language is stored and then rejected at the next start.
      client.SynthLanguage = null;
      await client.StopAudioAsync();
      var ex = await Assert.ThrowsAsync<Exception>(client.StartAudioAsync);
      Assert.Equal("StartAudioAsync: Invalid input or output language.", ex.Message);
    }

    [Fact]
    public async Task EmptyBufferFailsStream()
    {
      var client = await StartStreaming();
      // A buffer whose chunks total zero bytes makes the hub send StreamFailed and stop reading,
      // and the client then reports Disconnected.
      await client.SendAudioAsync(new[] { new byte[0] });
      await WaitFor(() => client.StreamStatus == StreamStatus.Disconnected);
      Assert.Equal(new[] { StreamStatus.Streaming, StreamStatus.Disconnected }, statuses);

      // A StreamFailed with no stream active leaves the client receiving results.
      var clients = hub.Services.GetRequiredService<IHubContext<NlpHub>>().Clients.All;
      // IHubContext reaches the client outside any hub call; the empty buffer produced no final
      // result, so a count of 1 proves this message was handled.
      await clients.SendAsync("StreamFailed");
      await clients.SendAsync("ReceiveRecognitionResult", "{\"Text\":\"after\"}");
      await WaitFor(() => final.Count == 1);
    }

    [Fact]
    public async Task StreamResumesAfterReconnect()
    {
      var client = await StartStreaming();

      // Disposing the host drops the connection while streaming; restarting at the same url lets
      // the client return to Streaming without another StartAudioAsync.
      await hub.DisposeAsync();
      await WaitFor(() => client.StreamStatus == StreamStatus.Reconnecting);
      hub = await StartHub(url);
      await WaitFor(() => client.StreamStatus == StreamStatus.Streaming);
      Assert.Equal(new[] { StreamStatus.Streaming, StreamStatus.Reconnecting, StreamStatus.Streaming }, statuses);

      await client.SendAudioAsync(Audio("hello world"));
      await WaitFor(() => final.Count == 1);
      // Single also checks that exactly one final result arrived.
      Assert.Equal("hello world", final.Single().Text);
    }

    [Fact]
    public async Task DisconnectWhileStreamingSetsDisconnected()
    {
      var client = await StartStreaming();
      await client.DisconnectAsync();
      await WaitFor(() => client.StreamStatus == StreamStatus.Disconnected);
      Assert.Equal(new[] { StreamStatus.Streaming, StreamStatus.Disconnected }, statuses);
    }

    private static async Task<WebApplication> StartHub(string hubUrl)
    {
      var builder = WebApplication.CreateBuilder();
      // Keeps hosting logs out of the test output.
      builder.Logging.ClearProviders();
      builder.WebHost.UseUrls(hubUrl);
      builder.Services.AddSignalR();
      var app = builder.Build();
      app.MapHub<NlpHub>("/nlp");
      await app.StartAsync();
      return app;
    }

    private NLPClient Create(string inputLanguage = "en-US")
    {
      var client = new NLPClient($"{{\"Url\":\"{url}/nlp\"}}", "token", inputLanguage, "fr-FR", "fr-FR");
      client.RecognizingHandler = (sender, e) => interim.Enqueue(e.Message);
      client.RecognitionHandler = (sender, e) => final.Enqueue(e.Message);
      client.SynthHandler = (sender, e) => synth.Enqueue(e.Data);
      client.StreamStatusHandler = (sender, e) => statuses.Enqueue(e.Status);
      return client;
    }

    private async Task<NLPClient> StartStreaming()
    {
      var client = Create();
      await client.ConnectAsync();
      await client.StartAudioAsync();
      return client;
    }

    private static byte[][] Audio(string text)
    {
      // One chunk of UTF-8 bytes, which the hub decodes back to the words.
      return new[] { Encoding.UTF8.GetBytes(text) };
    }

    private static async Task WaitFor(Func<bool> condition)
    {
      // Polls every 20 ms for up to 15 seconds; the condition is checked before the deadline, so
      // it is read at least once.
      var until = DateTime.UtcNow.AddSeconds(15);
      while (!condition())
      {
        Assert.True(DateTime.UtcNow < until, "Timed out waiting for the client.");
        await Task.Delay(20);
      }
    }
  }
}
