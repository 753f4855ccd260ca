// Stand-in for the web services that the plug-ins talk to (each platform's API and its sign-in),
// on http://127.0.0.1:443, each service under its own path prefix. It keeps in memory what the
// plug-ins create and answers from that state. It also takes the example host's push on
// 127.0.0.1:1935: a connection whose first line is a stream key makes that stream live while it
// stays open.
using ServiceStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("STANDIN_URLS") ?? "http://127.0.0.1:443");
var app = builder.Build();
Push.Start(int.TryParse(Environment.GetEnvironmentVariable("STANDIN_PUSH_PORT"), out var port) ? port : 1935);
app.MapGet("/", () => "service stand-in");
// Each service maps its own routes below.
KickService.Map(app);
VimeoService.Map(app);
YouTubeService.Map(app);
XService.Map(app);
DailymotionService.Map(app);
app.Run();
