/*
 * Holds the service address read from JSON. The client needs it to be non-empty.
 */
using System;
using System.Runtime.Serialization;

namespace SelroDex.NLP.Models
{
  [Serializable]
  [DataContract]
  public class ServiceParameters
  {
    [DataMember]
    public string Url { get; set; }
  }
}
