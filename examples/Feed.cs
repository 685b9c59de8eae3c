// Example: fetch and read the release feed with Gaea.Formats. Run as the README says.
#:project ../Gaea.Formats/Gaea.Formats.csproj
using Gaea.Formats;

var done = new TaskCompletionSource();
var updates = new Updates();
updates.FeedDownloaded += feed => { foreach (var m in feed) Console.WriteLine($"{m.Version} {m.Size} {m.ReleaseDate}"); done.SetResult(); };
updates.GetFeed();
await Task.WhenAny(done.Task, Task.Delay(10_000));
Console.WriteLine(updates.Error?.Message ?? "");
