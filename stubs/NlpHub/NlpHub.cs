// Stand-in for the speech service's hub. It recognizes nothing: it "hears" each audio buffer by
// decoding its chunks, joined in order, as UTF-8 text, and answers with the hub methods NLPClient
// listens for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace SelroDex.NLP.Stubs
{
  public class NlpHub : Hub
  {
    public override Task OnConnectedAsync()
    {
      if (string.IsNullOrEmpty(Context.GetHttpContext()?.Request.Headers["X-Session-Token"]))
      {
        throw new HubException("Missing session token.");
      }
      return base.OnConnectedAsync();
    }

    public async Task StreamAudio(ChannelReader<byte[][]> audio, string inputLanguage, string outputLanguage, string synthLanguage)
    {
      Context.Items["InputLanguage"] = inputLanguage;
      Context.Items["OutputLanguage"] = outputLanguage;
      Context.Items["SynthLanguage"] = synthLanguage;

      await foreach (var buffer in audio.ReadAllAsync())
      {
        if (buffer.Sum(chunk => chunk.Length) == 0)
        {
          await Clients.Caller.SendAsync("StreamFailed");
          return;
        }

        var words = Encoding.UTF8.GetString(buffer.SelectMany(chunk => chunk).ToArray())
            .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 1; i <= words.Length; i++)
        {
          await Clients.Caller.SendAsync("ReceiveRecognizingResult", ToMessage(words.Take(i)));
        }
        await Clients.Caller.SendAsync("ReceiveRecognitionResult", ToMessage(words));
        await Clients.Caller.SendAsync("ReceiveSynthResult", words.Select(word => Encoding.UTF8.GetBytes(word)).ToArray());
      }
    }

    public void ChangeInputLanguage(string input)
    {
      ChangeLanguage("InputLanguage", input);
    }

    public void ChangeOutputLanguage(string output)
    {
      ChangeLanguage("OutputLanguage", output);
    }

    public void ChangeSynthLanguage(string synth)
    {
      ChangeLanguage("SynthLanguage", synth);
    }

    private void ChangeLanguage(string name, string language)
    {
      Context.Items[name] = language;
      Console.WriteLine($"{Context.ConnectionId}: {name} changed to {language}");
    }

    private string ToMessage(IEnumerable<string> words)
    {
      return JsonSerializer.Serialize(new
      {
        Time = DateTime.UtcNow,
        InputLanguage = Context.Items["InputLanguage"],
        OutputLanguage = Context.Items["OutputLanguage"],
        Text = string.Join(" ", words)
      });
    }
  }
}
