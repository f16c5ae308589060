// Stand-in for the speech service's hub: serves NlpHub at /nlp, where --urls tells it to listen.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SelroDex.NLP.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<NlpHub>("/nlp");
app.Run();
