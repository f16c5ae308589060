/*
 * Data contract for one recognition result. The string members start empty rather than null, so
 * any field missing from incoming JSON stays empty.
 */
using System;
using System.Runtime.Serialization;

namespace SelroDex.NLP.Models
{
  [Serializable]
  [DataContract]
  public class Message
  {
    [DataMember]
    public DateTime Time { get; set; }

    [DataMember]
    public string InputLanguage { get; set; } = string.Empty;

    [DataMember]
    public string OutputLanguage { get; set; } = string.Empty;

    [DataMember]
    public string Text { get; set; } = string.Empty;
  }
}
