using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Cyvevio.Core.Config;
using Cyvevio.Core.Stills;
using Cyvevio.Core.Package;

namespace Cyvevio.App;

/// <summary>
/// An inspectable row of the library list: enough to render a card and select it, without
/// the manifest (the details panel reads the full Manifest from the archive on demand, so
/// the library can hold hundreds of wallpapers without reading their schemas). Source is
/// the archive or folder that declares it.
/// </summary>
internal sealed record WallpaperEntry(
	string Id,
	string Title,
	WallpaperType Type,
	string Source,
	bool BuiltIn,
	bool Featured)
{
	/// <summary>
	/// Checked on every access, so an entry whose folder was deleted stops counting as a folder.
	/// </summary>
	public bool IsFolder => Directory.Exists(Source);
}

/// <summary>
/// The library picker's selection, kept together: the entry that pins the list row, the
/// manifest the details panel reads, and the injected reader that serves its files — for
/// an installed folder that reads the file off disk, for an archive or a sealed folder it
/// serves the files held in memory. One record keeps them from drifting apart. Folder is
/// the package's folder on disk, for entries that have one.
/// </summary>
internal sealed record LoadedWallpaper(
	WallpaperEntry Entry,
	Manifest Manifest,
	Func<string, byte[]?> Read,
	string? Folder)
{
	/// <summary>The still frames the wallpaper shows, when it has any.</summary>
	public IStillSource? Stills { get; init; }

	/// <summary>The schema the details form builds its rows from.</summary>
	public IReadOnlyList<ConfigParameter> Schema => Manifest.ConfigSchema();

	/// <summary>The entry file's text: HLSL for a shader, HTML for a web wallpaper.</summary>
	public string EntrySource => Encoding.UTF8.GetString(Read(Manifest.Entry) ?? []);

	/// <summary>
	/// The folder that anchors a web wallpaper's relative links: the entry file's own
	/// folder, so "a/b/index.html" links the way the viewer resolves it back. "" at the
	/// folder root.
	/// </summary>
	public string WebRoot =>
		Manifest.Entry.Contains('/') ? Manifest.Entry[..(Manifest.Entry.LastIndexOf('/') + 1)] : "";
}

/// <summary>
/// The wallpaper library: every built-in shipped in Cyvevio's Wallpapers folder plus every
/// package the user has installed or imported. A folder counts as a package only when it
/// carries a parseable manifest; anything else in the folder is skipped.
/// </summary>
internal sealed class Library
{
	public const string DefaultId = "builtin.elec-pcb";

	/// <summary>The ids of the Featured rail, in its order.</summary>
	private static readonly string[] Lineup =
	{
		"builtin.elec-pcb", "builtin.elec-oscilloscope", "web-stars",
		"b4e7c2f1-9d83-4a6e-8c12-7f2a91b3e0d4", "builtin.smoke", "builtin.nebula-orion",
		"builtin.nebula-milky-way", "builtin.planet-jupiter", "b7e1c2a4-9f30-4d51-8a2c-6e0f1d7c4b90",
		"builtin.topo-contours", "builtin.topo-contours-dark", "builtin.topo-isometric",
		"aurora", "plasma",
	};

	private readonly string _builtInDir = Path.Combine(Settings.AppFolder, "Wallpapers");
	private readonly string _userDir = Path.Combine(Settings.Folder, "Library");

	/// <summary>Featured ones first in their rail order, then the rest by title.</summary>
	public IReadOnlyList<WallpaperEntry> All { get; private set; } = Array.Empty<WallpaperEntry>();
	public IReadOnlySet<string> BundledIds { get; private set; } = new HashSet<string>();
	public IReadOnlyDictionary<string, string> BundledByStem { get; private set; } =
		new Dictionary<string, string>();
	public event Action<string>? Log;

	public void Refresh()
	{
		var byId = new Dictionary<string, WallpaperEntry>();
		var bundled = new HashSet<string>();
		var byStem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		void Note(string source, bool builtIn, Func<Manifest> manifest)
		{
			try
			{
				var m = manifest();
				// Only built-ins fill BundledIds and BundledByStem; the stem is the archive's file
				// name without extension, matched case-insensitively.
				if (builtIn) { bundled.Add(m.Id); byStem[Path.GetFileNameWithoutExtension(source)] = m.Id; }
				// A later source with the same id overwrites an earlier one: user folders are
				// noted after built-ins, so an installed package replaces a bundled entry of the
				// same id.
				byId[m.Id] = new(
					m.Id, m.Title, m.Type, source, builtIn, Array.IndexOf(Lineup, m.Id) >= 0);
			}
			catch (Exception e) when (e is PackageException or IOException or UnauthorizedAccessException)
			{
				// Only package, IO and access errors skip an entry; any other exception escapes
				// Refresh.
				Log?.Invoke($"library: skipping {Path.GetFileName(source)}: {e.Message}");
			}
		}

		if (Directory.Exists(_builtInDir))
			foreach (var zip in Directory.GetFiles(_builtInDir, "*.livewallpaper"))
				Note(zip, true, () => ArchiveCheck.Verify(File.ReadAllBytes(zip)).Manifest);

		if (Directory.Exists(_userDir))
			foreach (var dir in Directory.GetDirectories(_userDir)
				// Staging dirs are dot-prefixed.
				.Where(d => !Path.GetFileName(d).StartsWith('.')))
				Note(dir, false, () => Manifest.Parse(File.ReadAllBytes(Path.Combine(dir, "manifest.json"))));

		// The three views are swapped in only after both folders are walked, so a reader never
		// sees a half-built list.
		BundledIds = bundled;
		BundledByStem = byStem;
		// Featured entries sort by their Lineup index; every other entry gets int.MaxValue and
		// falls back to title order.
		All = byId.Values
			.OrderBy(e => e.Featured ? Array.IndexOf(Lineup, e.Id) : int.MaxValue) // the Featured rail, in its order
			.ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
			.ToList();
	}

	public WallpaperEntry? Find(string id) => All.FirstOrDefault(e => e.Id == id);

	/// <summary>
	/// Video extensions Import turns into a package, beyond .livewallpaper archives.
	/// </summary>
	public static readonly string[] VideoExtensions = { "mp4", "mov", "m4v" };

	/// <summary>
	/// Opens a wallpaper's package for setting — user images read their one file, sealed
	/// folders decrypt, folders open on disk, archives verify.
	/// </summary>
	public static LoadedWallpaper Load(WallpaperEntry entry)
	{
		// An imported still is one file, not a package — it gets a manifest of its own so
		// everything downstream (player, details, apply) treats it identically.
		if (UserImageStore.IsUserImage(entry.Id))
		{
			var name = Path.GetFileName(entry.Source);
			var manifest = new Manifest
			{
				SchemaVersion = 1, Id = entry.Id, Version = "1.0.0", Title = entry.Title,
				Type = WallpaperType.Image, Entry = name,
			};
			// A missing file is a PackageException, not an empty still.
			if (!File.Exists(entry.Source))
				throw PackageException.MissingEntry(name);
			// The reader serves only the one entry file name and re-checks the file exists,
			// returning null once it is gone.
			return new(entry, manifest, rel => rel == name && File.Exists(entry.Source)
				? File.ReadAllBytes(entry.Source) : null, Path.GetDirectoryName(entry.Source));
		}
		// A folder installed from the catalog is sealed to this machine: its files are
		// decrypted into memory here, so nothing on disk holds plaintext.
		if (entry.IsFolder && SealedContent.IsSealed(entry.Source))
		{
			// The files are decrypted with this machine's id, so a sealed folder copied from
			// another machine fails here.
			var (manifest, sealedFiles) = SealedContent.Load(entry.Source, Cyvevio.Platform.Security.MachineIdentity.DeviceId);
			return new LoadedWallpaper(entry, manifest,
				rel => sealedFiles.TryGetValue(rel, out var b) ? b : null, null);
		}
		if (entry.IsFolder)
		{
			var pkg = WallpaperPackage.Load(entry.Source);
			return new(entry, pkg.Manifest,
				rel => pkg.ResolveInside(rel) is { } p && File.Exists(p) && !IsLink(p)
					// Reparse points (symlinks, junctions) inside a wallpaper folder are
					// not followed.
					? File.ReadAllBytes(p) : null, entry.Source);
		}
		var verified = ArchiveCheck.Verify(File.ReadAllBytes(entry.Source));
		// Only archives get this check here; folders go through WallpaperPackage.Load.
		WallpaperPackage.RequireSupportedOnWindows(verified.Manifest);
		return new(entry, verified.Manifest,
			rel => verified.Files.TryGetValue(rel, out var b) ? b : null, null);
	}

	/// <summary>
	/// Decodes a still once so an unsupported format fails the import, not the desktop's
	/// next launch. A missing codec gets its own message, naming HEIF or HEVC.
	/// </summary>
	private static void ProbeStill(string path)
	{
		try
		{
			Cyvevio.Render.StillImage.Probe(path);
		}
		catch (Cyvevio.Render.ImageCodecMissingException e)
		{
			throw new VideoImportException(L.F(e.Codec == "heif"
				? "win.images.error.heif" : "win.images.error.hevc", Path.GetFileName(path)));
		}
		catch (Exception e) when (e is not PackageException)
		{
			throw new VideoImportException(L.F("images.error.unreadable", Path.GetFileName(path)));
		}
	}

	private static bool IsLink(string path) =>
		File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);

	/// <summary>The sanitised, hash-suffixed folder name an install moves into.</summary>
	private static string SafeName(string id)
	{
		// Anything but ASCII letters, digits, '-', '.' and '_' becomes '_', and leading or
		// trailing dots are trimmed, so the name can never start with '.' and be skipped as
		// staging by Refresh.
		var safe = new string(id.Select(c =>
			char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray()).Trim('.');
		// SHA-256 of the UTF-8 id, first 8 hex characters: two ids that sanitise to the same name
		// (say "a/b" and "a:b", both "a_b") still land in different folders.
		var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..8];
		// An id that sanitises to nothing falls back to "wallpaper"; the readable part is capped
		// at 80 characters, so the name is at most 80 + 1 + 8 = 89.
		return (safe.Length > 0 ? safe[..Math.Min(safe.Length, 80)] : "wallpaper") + "-" + hash;
	}

	/// <summary>
	/// Installs a .livewallpaper archive or a video file: staged, compiled (shaders),
	/// scanned (web) or probed (stills) so nothing broken gets installed, then moved into
	/// the user library.
	/// </summary>
	public WallpaperEntry Import(string path)
	{
		var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
		// Staging is dot-prefixed inside the user library, so Refresh skips it and Directory.Move
		// stays on one volume.
		var staged = Path.Combine(_userDir, ".staging-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(staged);
		try
		{
			var source = staged;
			if (VideoExtensions.Contains(ext))
				StageVideo(path, staged);
			else if (ZipArchive.CommonTopFolder(ZipArchive.ExtractTo(File.ReadAllBytes(path), staged)) is {} top)
				source = Path.Combine(staged, top);

			var pkg = WallpaperPackage.Load(source);
			var m = pkg.Manifest;

			if (m.Type == WallpaperType.Hlsl)
			{
				var hlsl = File.ReadAllText(pkg.ResolveInside(m.Entry)!);
				Cyvevio.Render.HlslCompiler.Compile(hlsl, m.Capabilities?.AudioReactive == true, "shader.hlsl");
			}
			if (m.Type == WallpaperType.Web)
			{
				// Web packages are scanned for risky content — the findings are logged,
				// never rejected.
				foreach (var note in WebValidator.Scan(source))
					Log?.Invoke($"import {m.Id}: note: {note}");
			}
			if (m.Type == WallpaperType.Image)
				ProbeStill(pkg.ResolveInside(m.Entry)!);

			var dest = Path.Combine(_userDir, SafeName(m.Id));
			// A package with the same id replaces the installed copy whole.
			if (Directory.Exists(dest)) Directory.Delete(dest, true);
			// Move, not copy: staging sits inside the user library, so the rename stays
			// on one volume. The finally block deletes whatever is left of staging.
			Directory.Move(source, dest);
			Refresh();
			// The entry is looked up by id after Refresh, which lists it because it now sits in
			// the user library.
			return Find(m.Id)!;
		}
		finally
		{
			// This runs on success and failure alike: after a move only the emptied staging is
			// left, after a throw the half-built package goes.
			if (Directory.Exists(staged)) Directory.Delete(staged, true);
		}
	}

	/// <summary>
	/// Turns an imported video file into the package its manifest names — a staged
	/// content/ holding a copy, capped at 256 MB, plus a manifest.json written straight
	/// as JSON.
	/// </summary>
	static void StageVideo(string path, string staged)
	{
		var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
		var length = new FileInfo(path).Length;
		// 256L * 1024 * 1024 = 268,435,456 bytes; the message rounds the size down to whole MB, so
		// a 300.9 MB file reads as 300.
		if (length > 256L * 1024 * 1024)
			throw new VideoImportException(L.F("win.video.tooLarge", length / (1024 * 1024), 256L));
		Directory.CreateDirectory(Path.Combine(staged, "content"));
		File.Copy(path, Path.Combine(staged, "content", "video." + ext));
		// The checksum is taken before manifest.json is written, so it covers only content/.
		var checksum = Checksum.OfDirectory(staged);
		var name = Path.GetFileNameWithoutExtension(path);
		var manifest = new JsonObject
		{
			["capabilities"] = new JsonObject { ["audio"] = false, ["network"] = new JsonArray(), ["nowPlaying"] = false },
			["checksum"] = checksum,
			["entry"] = "content/video." + ext,
			["id"] = "user.video." + checksum["sha256-".Length..][..12],
			["minMacOS"] = "26.0",
			["schemaVersion"] = 1,
			["title"] = name.Length == 0 ? "Video" : name,
			["type"] = "video",
			["version"] = "1.0.0",
		};
		File.WriteAllText(Path.Combine(staged, "manifest.json"),
			manifest.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
	}

	/// <summary>
	/// Installs a catalog download the strict way: its manifest's checksum and identity
	/// must match the checksum and package id the catalog named, or nothing is installed.
	/// A shader that fails to compile is refused too, and staging is rolled back.
	/// </summary>
	public WallpaperEntry InstallFromCatalog(string path, string expectingChecksum, string? expectingId = null)
	{
		var staging = Path.Combine(_userDir, ".staging-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(staging);
		try
		{
			var source = staging;
			if (ZipArchive.CommonTopFolder(
				ZipArchive.ExtractTo(File.ReadAllBytes(path), staging)) is { } top)
				source = Path.Combine(staging, top);

			var pkg = WallpaperPackage.Load(source);
			var checksum = pkg.Manifest.Checksum;
			// The check runs on the manifest's own checksum string, before the content is
			// compiled, probed or sealed; a mismatch throws and the finally block deletes staging.
			if (checksum != expectingChecksum)
				throw new CatalogMismatchException("content");
			// A null expectingId skips the id check, so only the checksum binds the download.
			if (expectingId != null && pkg.Manifest.Id != expectingId)
				throw new CatalogMismatchException("package");

			// A shader that fails to compile throws here, and the finally block rolls the
			// staging folder back.
			if (pkg.Manifest.Type == WallpaperType.Hlsl)
			{
				var hlsl = File.ReadAllText(pkg.ResolveInside(pkg.Manifest.Entry)!);
				Cyvevio.Render.HlslCompiler.Compile(
					hlsl, pkg.Manifest.Capabilities?.AudioReactive == true, "shader.hlsl");
			}
			// A downloaded package gets the same security notes as an import.
			if (pkg.Manifest.Type == WallpaperType.Web)
			{
				foreach (var note in WebValidator.Scan(source))
					Log?.Invoke($"catalog {pkg.Manifest.Id}: note: {note}");
			}
			if (pkg.Manifest.Type == WallpaperType.Image)
				ProbeStill(pkg.ResolveInside(pkg.Manifest.Entry)!);

			// Seal every downloaded wallpaper while still staged: the verified content is
			// encrypted in place, bound to this machine, before the install move.
			SealedContent.SealInPlace(source, pkg.Manifest, Cyvevio.Platform.Security.MachineIdentity.DeviceId);

			var dest = Path.Combine(_userDir, SafeName(pkg.Manifest.Id));
			if (Directory.Exists(dest))
				Directory.Delete(dest, true); // an update replaces the old copy whole
			Directory.Move(source, dest);
			Refresh();
			return Find(pkg.Manifest.Id)!;
		}
		finally
		{
			if (Directory.Exists(staging)) Directory.Delete(staging, true);
		}
	}

	public void Remove(string id)
	{
		var entry = Find(id);
		// Built-ins and archive-backed entries are never deleted; an unknown id does nothing.
		if (entry is { BuiltIn: false, IsFolder: true })
		{
			Directory.Delete(entry.Source, true);
			Refresh();
		}
	}

	/// <summary>Packs an installed wallpaper into a .livewallpaper.</summary>
	public void Export(string id, string destination)
	{
		var entry = Find(id);
		if (entry is not { BuiltIn: false, IsFolder: true })
			throw new FileNotFoundException(id);
		// A catalog-installed folder is sealed to this machine — packing it would spread
		// files nobody else can open, so export is refused.
		if (SealedContent.IsSealed(entry.Source))
			throw PackageException.MissingEntry("content.sealed");
		// Only regular files are packed, keyed by their path within the folder.
		var files = DirectoryWalk.RegularFiles(entry.Source)
			.ToDictionary(kv => kv.Key, kv => File.ReadAllBytes(kv.Value));
		File.WriteAllBytes(destination, ZipArchive.Archive(files));
	}
}

internal sealed class VideoImportException : Exception
{
	public VideoImportException(string message) : base(message) { }
}

/// <summary>
/// A catalog download that arrived intact but isn't what the catalog said: wrong
/// checksum or wrong package id. Typed so the caller can tell a mismatch from other
/// install failures. The argument names which of the two didn't match.
/// </summary>
internal sealed class CatalogMismatchException : Exception
{
	public CatalogMismatchException(string what) : base($"The catalog download's {what} doesn't match its record.") { }
}
