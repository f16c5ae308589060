/*
 * Stream state values, plus the event argument and delegate that report each change of the audio
 * stream's state to subscribers.
 */
using System;

namespace SelroDex.NLP.Events
{
  public enum StreamStatus
  {
    Disconnected,
    Reconnecting,
    Streaming
  }

  public class StreamStatusEventArgs : EventArgs
  {
    public StreamStatus Status { get; set; }

    public StreamStatusEventArgs(StreamStatus status)
    {
      this.Status = status;
    }
  }

  public delegate void StreamStatusEventHandler(object sender, StreamStatusEventArgs e);
}
