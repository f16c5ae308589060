/*
 * Wraps a SignalR hub connection that streams audio to a speech service and turns the service's
 * replies into events. The constructor parses the service JSON, builds the connection with a
 * session header and automatic reconnect, and registers the hub callbacks; it throws if the URL or
 * the token is missing. Callers run ConnectAsync, then StartAudioAsync, then SendAudioAsync
 * repeatedly, and finally StopAudioAsync. Audio buffers pass through a bounded channel whose
 * reader is handed to the hub. StreamStatus is shared by the public methods and the close and
 * reconnect handlers, which use it to decide whether to restart the stream after a reconnect.
 */
using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using SelroDex.NLP.Models;
using SelroDex.NLP.Events;
using NLog;
using Newtonsoft.Json;

namespace SelroDex.NLP
{
  public class NLPClient
  {
    readonly private Logger logger = LogManager.GetLogger("NLPClient");
    /// <summary>
    /// Bounded capacity of the audio channel: once 10 buffers are queued and unread, SendAudioAsync
    /// waits until the hub reader takes one.
    /// </summary>
    public const int AudioChannelCapacity = 10;

    readonly private ServiceParameters serviceParameters;

    private HubConnection connection;
    /// <summary>
    /// Created by each StartAudioAsync and set to null by StopAudioAsync or HandleClosed; null
    /// means no stream is running.
    /// </summary>
    private Channel<byte[][]> audioChannel;

    private string inputLanguage;
    private string outputLanguage;
    private string synthLanguage;

    private StreamStatus streamStatus;

    public NLPClient(string nlpServiceParametersJson, string sessionToken, string inLanguage, string outLanguage, string synLanguage)
    {
      // A null or empty JSON string leaves serviceParameters null, which fails the check below and
      // ends in the exception.
      serviceParameters = string.IsNullOrEmpty(nlpServiceParametersJson) ? null : JsonConvert.DeserializeObject<ServiceParameters>(nlpServiceParametersJson);

      if (!string.IsNullOrEmpty(serviceParameters?.Url) && !string.IsNullOrEmpty(sessionToken))
      {
        connection = new HubConnectionBuilder()
            .WithUrl(serviceParameters.Url, options =>
            {
              // The session token is sent as a header on the requests of this connection.
              options.Headers.Add("X-Session-Token", sessionToken);
            })
            .WithAutomaticReconnect()
            .Build();

        connection.Closed += HandleClosed;
        connection.Reconnected += HandleReconnected;
        connection.Reconnecting += HandleReconnecting;

        // Hub callbacks. Each name must match what the server sends, and the argument types decide
        // how each payload is deserialized.
        connection.On("ReceiveRecognizingResult", new Action<string>(HandleRecognizingResult));
        connection.On("ReceiveRecognitionResult", new Action<string>(HandleRecognitionResult));
        connection.On("ReceiveSynthResult", new Action<byte[][]>(HandleSynthResult));
        connection.On("StreamFailed", new Action(HandleStreamFailed));

        // The languages are stored without checks here; StartAudioAsync refuses to stream while
        // any of them is empty.
        inputLanguage = inLanguage;
        outputLanguage = outLanguage;
        synthLanguage = synLanguage;
        SessionToken = sessionToken;
      }
      else
      {
        throw new Exception("Unable to Create NLP Client, invalid service parameters or missing sessionToken.");
      }
    }

    #region Events

    /// <summary>
    /// These are public delegate fields rather than events, so callers assign or replace them
    /// directly; each one is invoked only if it is non-null.
    /// </summary>
    public SpeechToTextEventHandler RecognizingHandler;
    public SpeechToTextEventHandler RecognitionHandler;
    public SynthEventHandler SynthHandler;
    public StreamStatusEventHandler StreamStatusHandler;

    #endregion Events

    #region Public Methods

    public async Task ConnectAsync()
    {
      try
      {
        // Starting is allowed only from Disconnected, and any other state throws. That throw is
        // caught below and wrapped, so callers always get the outer exception with the cause
        // inside it.
        if (connection?.State == HubConnectionState.Disconnected)
        {
          await connection.StartAsync();
        }
        else
        {
          throw new Exception("Connection has already been established.");
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex, "ConnectAsync: Failed to start connection.");
        throw new Exception("ConnectAsync: Failed to start connection.", ex);
      }
    }

    public async Task DisconnectAsync()
    {
      try
      {
        // Same pattern as ConnectAsync: only a Connected hub is stopped, and anything else ends in
        // the wrapped exception.
        if (connection?.State == HubConnectionState.Connected)
        {
          await connection.StopAsync();
        }
        else
        {
          throw new Exception("Connection has not been established.");
        }

      }
      catch (Exception ex)
      {
        logger.Error(ex, "DisconnectAsync: Failed to stop connection.");
        throw new Exception("DisconnectAsync: Failed to stop connection.", ex);
      }
    }

    public async Task StartAudioAsync()
    {
      if (connection?.State == HubConnectionState.Connected &&
          !string.IsNullOrEmpty(inputLanguage) &&
          !string.IsNullOrEmpty(outputLanguage) &&
          !string.IsNullOrEmpty(synthLanguage))
      {
        // A new channel is made for each stream, because a completed channel cannot be written
        // again. Its reader is passed as a streaming argument, so the hub pulls buffers as they
        // are written.
        audioChannel = Channel.CreateBounded<byte[][]>(AudioChannelCapacity);
        await connection.SendAsync("StreamAudio", audioChannel.Reader, inputLanguage, outputLanguage, synthLanguage);
        // This is set only after SendAsync returns, so a failed send leaves the old status.
        // Setting it raises StreamStatusHandler.
        StreamStatus = StreamStatus.Streaming;
      }
      else
      {
        if (connection?.State == HubConnectionState.Connected)
        {
          logger.Debug("StartAudioAsync: Invalid input or output language.");
          throw new Exception("StartAudioAsync: Invalid input or output language.");
        }
        else
        {
          logger.Debug("StartAudioAsync: Disconnected from server, unable to start audio stream.");
          throw new Exception("StartAudioAsync: Disconnected from server, unable to start audio stream.");
        }
      }
    }

    public async Task SendAudioAsync(byte[][] buffer)
    {
      if (connection?.State == HubConnectionState.Connected && audioChannel?.Writer != null)
      {
        // This waits while the channel holds AudioChannelCapacity buffers. After StopAudioAsync
        // the field is null, so a connected caller gets the "not been started" exception below.
        await audioChannel.Writer.WriteAsync(buffer);
      }
      else
      {
        if (connection?.State == HubConnectionState.Connected)
        {
          logger.Debug("SendAudioAsync: Unable to send audio, stream has not been started.");
          throw new Exception("SendAudioAsync: Unable to send audio, stream has not been started.");
        }
        else
        {
          logger.Debug("SendAudioAsync: Unable to send audio, connection has not been established.");
          throw new Exception("SendAudioAsync: Unable to send audio, connection has not been established.");
        }
      }
    }

    public async Task StopAudioAsync()
    {
      // TryComplete returns false if the writer was already completed, so a second stop falls
      // through to the throw. Awaiting Reader.Completion waits until the hub has read every queued
      // buffer; only then is the channel dropped and the status set to Disconnected.
      if (audioChannel?.Writer != null && audioChannel.Writer.TryComplete())
      {
        await audioChannel?.Reader?.Completion;
        audioChannel = null;
        StreamStatus = StreamStatus.Disconnected;
        return;
      }
      logger.Debug("StopAudioAsync: Unable to stop audio, stream has not been started.");
      throw new Exception("StopAudioAsync: Unable to stop audio, stream has not been started.");
    }

    #endregion Public Methods

    #region Public Properties
    public string InputLanguage
    {
      get
      {
        return inputLanguage;
      }
      set
      {
        // The hub is told before the field is updated, because ChangeInputLanguage compares
        // against the current value. It runs synchronously up to its first await, so that
        // comparison sees the old language. The hub call is not awaited, and its failures are only
        // logged.
        ChangeInputLanguage(value);
        inputLanguage = value;
      }
    }

    public string OutputLanguage
    {
      get
      {
        return outputLanguage;
      }
      set
      {
        // Same order as InputLanguage, so the change method still sees the old output language.
        ChangeOutputLanguage(value);
        outputLanguage = value;
      }
    }

    public string SynthLanguage
    {
      get
      {
        return synthLanguage;
      }
      set
      {
        // Same order as InputLanguage, so the change method still sees the old synth language.
        ChangeSynthLanguage(value);
        synthLanguage = value;
      }
    }

    public StreamStatus StreamStatus
    {
      get
      {
        return streamStatus;
      }
      set
      {
        // Handlers run before the field is stored, so reading StreamStatus inside a handler still
        // returns the previous value. The event fires even when the value has not changed.
        StreamStatusHandler?.Invoke(this, new StreamStatusEventArgs(value));
        streamStatus = value;
      }
    }

    public string SessionToken { get; private set; }

    #endregion Public Properties

    #region Private Methods

    private async void ChangeInputLanguage(string input)
    {
      // The hub call is skipped when the language is unchanged or the hub is not connected. While
      // disconnected only the local field changes, and StartAudioAsync sends it with the next
      // stream.
      if (string.Equals(input, inputLanguage) || connection?.State != HubConnectionState.Connected)
      {
        return;
      }

      try
      {
        await connection.InvokeAsync("ChangeInputLanguage", input);
      }
      catch (Exception ex)
      {
        logger.Debug($"ChangeInputLanguage: {ex.Message}");
      }
    }

    private async void ChangeOutputLanguage(string output)
    {
      if (string.Equals(output, outputLanguage) || connection?.State != HubConnectionState.Connected)
      {
        return;
      }

      try
      {
        await connection.InvokeAsync("ChangeOutputLanguage", output);
      }
      catch (Exception ex)
      {
        logger.Debug($"ChangeOutputLanguage: {ex.Message}");
      }
    }

    private async void ChangeSynthLanguage(string synth)
    {
      if (string.Equals(synth, synthLanguage) || connection?.State != HubConnectionState.Connected)
      {
        return;
      }

      try
      {
        await connection.InvokeAsync("ChangeSynthLanguage", synth);
      }
      catch (Exception ex)
      {
        logger.Debug($"ChangeSynthLanguage: {ex.Message}");
      }
    }

    /// <summary>
    /// Completes the stream on close so it is not left half-open, and sets status Disconnected as
    /// StopAudioAsync does.
    /// </summary>
    private async Task HandleClosed(Exception ex)
    {
      if (audioChannel?.Writer != null && audioChannel.Writer.TryComplete())
      {
        // Nothing reads the channel once the connection is closed, so buffers still queued are
        // dropped; otherwise the reader would never complete.
        while (audioChannel.Reader.TryRead(out _))
        {
        }
        await audioChannel?.Reader?.Completion;
        audioChannel = null;
        StreamStatus = StreamStatus.Disconnected;
      }
    }

    private Task HandleReconnecting(Exception ex)
    {
      logger.Info("HandleReconnecting: Client attempting to reconnect.");

      // Only an active stream is marked Reconnecting, and HandleReconnected checks for this mark
      // before it restarts audio.
      if (StreamStatus == StreamStatus.Streaming)
      {
        StreamStatus = StreamStatus.Reconnecting;
      }
      return Task.CompletedTask;
    }

    private async Task HandleReconnected(string connectionID)
    {
      try
      {
        // Restarting creates a new channel, so callers keep using SendAudioAsync as before, but
        // buffers still queued in the old channel are not carried over. A failure, such as an
        // empty language, is only logged and leaves the status at Reconnecting.
        if (StreamStatus == StreamStatus.Reconnecting)
        {
          await StartAudioAsync();
        }
      }
      catch
      {
        logger.Warn("HandleReconnected: Unable to restart stream.");
      }
    }

    private void HandleRecognizingResult(string result)
    {
      try
      {
        // Only JsonException is caught, so an exception thrown by a subscriber propagates back
        // into the hub connection's callback.
        var message = JsonConvert.DeserializeObject<Message>(result);
        RecognizingHandler?.Invoke(this, new SpeechToTextEventArgs(message));
      }
      catch (JsonException ex)
      {
        logger.Error(ex, "HandleRecognizingResults: failed to deserialize message.");
      }
    }

    private void HandleRecognitionResult(string result)
    {
      try
      {
        // Same handling as HandleRecognizingResult, but the message goes to the RecognitionHandler
        // subscriber.
        var message = JsonConvert.DeserializeObject<Message>(result);
        RecognitionHandler?.Invoke(this, new SpeechToTextEventArgs(message));
      }
      catch (JsonException ex)
      {
        logger.Error(ex, "HandleRecognitionResult: failed to deserialize message.");
      }
    }

    private void HandleSynthResult(byte[][] data)
    {
      // There is no error handling here, so an exception from SynthHandler reaches the hub
      // connection's callback.
      SynthHandler?.Invoke(this, new SynthEventArgs(data));
    }

    /// <summary>
    /// Async void because the hub handler is an Action; an exception from StopAudioAsync when no
    /// stream exists is caught and logged here, as nothing else observes it.
    /// </summary>
    private async void HandleStreamFailed()
    {
      logger.Warn("HandleStreamFailed: Stream Failed");
      try
      {
        await StopAudioAsync();
      }
      catch (Exception ex)
      {
        logger.Debug($"HandleStreamFailed: {ex.Message}");
      }
    }

    #endregion Private Methods
  }
}
