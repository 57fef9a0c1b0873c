// Stand-in for the LED display: this machine has no display, so this small program answers as one does.
// It serves the display's DCv2 HTTP API (ContentApi.cs) on http://127.0.0.1:80 unless --urls gives another URL,
// and answers commands on its command faces (CommandFaces.cs): TCP and UDP on port 5000,
// --connect host:port, --serial path and --mqtt broker[:port].
var app = LedDisplay.ContentApi.Build(args);
LedDisplay.CommandFaces.Start(app.Configuration, app.Lifetime.ApplicationStopping);
await app.RunAsync();
