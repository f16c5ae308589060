// Example: streams each line of standard input to the hub as one audio buffer and prints every event.
// Arguments: service-parameter JSON, session token, input, output and synth languages.
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelroDex.NLP;

// Any exception, including an IndexOutOfRangeException when fewer than five arguments are given,
// lands in the catch below and gives exit code 1.
try
{
  var client = new NLPClient(args[0], args[1], args[2], args[3], args[4]);
  int sent = 0;
  int finals = 0;
  client.RecognizingHandler = (sender, e) => Console.WriteLine($"interim [{e.Message.InputLanguage} -> {e.Message.OutputLanguage}] {e.Message.Text}");
  client.RecognitionHandler = (sender, e) =>
  {
    Console.WriteLine($"final [{e.Message.InputLanguage} -> {e.Message.OutputLanguage}] {e.Message.Text}");
    // The count is raised with Interlocked and read with Volatile.Read so the wait loop below sees
    // each final result, even if this handler runs on another thread.
    Interlocked.Increment(ref finals);
  };
  // Convert.ToHexString prints each chunk as uppercase hex pairs, so the bytes of "hi" show as
  // 6869.
  client.SynthHandler = (sender, e) => Console.WriteLine($"synth {e.Data.Length} chunks: {string.Join(" ", Array.ConvertAll(e.Data, Convert.ToHexString))}");
  client.StreamStatusHandler = (sender, e) => Console.WriteLine($"status {e.Status}");

  await client.ConnectAsync();
  // The connection must be up before the stream starts.
  await client.StartAudioAsync();
  string line;
  while ((line = Console.ReadLine()) != null)
  {
    await client.SendAudioAsync(new[] { Encoding.UTF8.GetBytes(line) });
    sent++;
  }
  await client.StopAudioAsync();

  var waited = DateTime.UtcNow;
  // Waits until there is one final result per line sent, or until 5 seconds pass, polling every 50
  // ms; with 3 lines sent it stops once finals reaches 3.
  while (Volatile.Read(ref finals) < sent && DateTime.UtcNow - waited < TimeSpan.FromSeconds(5))
  {
    await Task.Delay(50);
  }
  await client.DisconnectAsync();
  return 0;
}
catch (Exception ex)
{
  // Prints the outer message, then the inner one after a space when there is one.
  Console.Error.WriteLine(ex.InnerException == null ? ex.Message : $"{ex.Message} {ex.InnerException.Message}");
  return 1;
}
