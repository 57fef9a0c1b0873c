// Stand-in for the LED display: this machine has no display, so this small program answers as one does.
// It serves the display's DCv2 HTTP API (ContentApi.cs) on http://127.0.0.1:80 unless --urls gives another URL.
await LedDisplay.ContentApi.Build(args).RunAsync();
