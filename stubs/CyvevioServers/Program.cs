// STAND-IN, not the maker's servers: one local program that plays the wallpaper catalog
// (PocketBase-style, see Catalog.cs) and the licence backend (always refuses, see Backend.cs), so
// the catalog and premium jobs can run against this machine. See the README's "Stand-ins".
//
//   dotnet run --project stubs/CyvevioServers -- --urls "http://127.0.0.1:8090;https://127.0.0.1:8091" --data stubs/CyvevioServers/example
//
// The catalog answers at the root, the licence backend under /backend. The https address (the
// ASP.NET development certificate) is the one the records' bundle addresses use, because the
// client takes a free bundle only over https.
using CyvevioServers;

var builder = WebApplication.CreateBuilder(args);
// Without --urls it still binds to this machine only.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:8090", "https://127.0.0.1:8091");
var data = builder.Configuration["data"] ?? throw new ArgumentException("--data <folder> names the data folder");
var app = builder.Build();

new Catalog(Path.GetFullPath(data),
    () => app.Urls.FirstOrDefault(u => u.StartsWith("https://", StringComparison.Ordinal))).Map(app);
Backend.Map(app.MapGroup("/backend"));
app.Run();
