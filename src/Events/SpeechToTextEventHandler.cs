/*
 * Event argument and delegate that carry a Message from a speech recognition result to the
 * client's subscribers.
 */
using System;
using SelroDex.NLP.Models;

namespace SelroDex.NLP.Events
{
  public class SpeechToTextEventArgs : EventArgs
  {
    public Message Message { get; set; }

    public SpeechToTextEventArgs(Message message)
    {
      this.Message = message;
    }
  }

  public delegate void SpeechToTextEventHandler(object sender, SpeechToTextEventArgs e);
}
