/*
 * Event argument and delegate that carry synthesized audio, received as an array of byte arrays,
 * to subscribers.
 */
using System;

namespace SelroDex.NLP.Events
{
  public class SynthEventArgs : EventArgs
  {
    public byte[][] Data { get; set; }

    public SynthEventArgs(byte[][] data)
    {
      this.Data = data;
    }
  }

  public delegate void SynthEventHandler(object sender, SynthEventArgs e);
}
