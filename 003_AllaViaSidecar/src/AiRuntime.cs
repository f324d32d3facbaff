/*
 * Checks and runs a local llama.cpp model as a short-lived child process, then turns every failure
 * into an InvalidDataException with a message for the user. LocalAiPack finds the runtime, model
 * and vision files and checks them against expected sizes and SHA-256 hashes. The expected runtime
 * hashes come from an embedded resource. AskAsync starts llama-server on a loopback port, learns
 * the address from the server's log output, sends one chat completion (optionally with an image)
 * and shuts the server down. SuggestColumnsAsync first checks free memory and file integrity, then
 * runs llama-cli for a single turn with the data on standard input and returns its raw output.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AllaVia.Sidecar;

internal sealed partial record LocalAiPack(string RuntimeDirectory, string ModelPath,
	LocalAiProfile? Profile = null, string? ProjectorPath = null)
{
	/// <summary>
	/// A pack built without a profile falls back to Qwen25, so the hashes, sizes and memory limits
	/// always come from some profile.
	/// </summary>
	internal LocalAiProfile Specification => Profile ?? LocalAiProfile.Qwen25;
	/// <summary>
	/// Fixed file names under one directory, and the only factory here that sets a projector path,
	/// which makes the vision file required.
	/// </summary>
	internal static LocalAiPack At(string directory) => new(Path.Combine(directory, "runtime"),
		Path.Combine(directory, "model.gguf"), LocalAiProfile.Qwen35Four,
		Path.Combine(directory, "vision.gguf"));
	internal static LocalAiPack Installed => At(Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaVia",
		"LocalAI", "qwen35-4b-b11669"));
	/// <summary>
	/// Only checks that the files exist, not their contents. The projector counts only when a path
	/// is set.
	/// </summary>
	internal bool Present => File.Exists(Path.Combine(RuntimeDirectory, "llama-server.exe"))
		&& File.Exists(ModelPath) && (ProjectorPath is null || File.Exists(ProjectorPath));
	internal async Task VerifyVisionAsync(CancellationToken token)
	{
		if (ProjectorPath is null || !File.Exists(ProjectorPath))
			throw new InvalidDataException("Install the local AI image files before reading scanned certificates.");
		var expected = Specification.Vision;
		await using var file = File.OpenRead(ProjectorPath);
		// The length is compared first, so a file of the wrong size fails without being hashed.
		if (file.Length != expected.Item1
			|| Convert.ToHexString(await SHA256.HashDataAsync(file, token)) != expected.Item2)
			throw new InvalidDataException(
				"A local AI image file failed its integrity check. Install it again.");
	}
	internal async Task VerifyAsync(CancellationToken token)
	{
		// Turns read failures into a reinstall message; integrity failures already are
		// InvalidDataException and pass through unchanged.
		try { await VerifyFilesAsync(token); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			throw new InvalidDataException(
				"The local AI files could not be read. Install them again and retry.", ex);
		}
	}
	private async Task VerifyFilesAsync(CancellationToken token)
	{
		var expected = RuntimeHashes();
		// The set of .dll and .exe names must match the manifest exactly, ignoring case. For
		// example, one extra unlisted DLL fails here before any hashing. Files with other
		// extensions are ignored.
		if (!Directory.GetFiles(RuntimeDirectory).Where(p => new[] { ".dll", ".exe" }
			.Contains(Path.GetExtension(p).ToLowerInvariant()))
			.Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase)
			.SetEquals(expected.Keys))
			throw new InvalidDataException("The local AI files need to be installed again.");
		foreach (var pair in expected)
		{
			await using var file = File.OpenRead(Path.Combine(RuntimeDirectory, pair.Key));
			if (!Convert.ToHexString(await SHA256.HashDataAsync(file, token)).Equals(pair.Value,
				StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("A local AI program file failed its integrity check.");
		}
		await using var model = File.OpenRead(ModelPath);
		if (model.Length != Specification.Bytes || Convert.ToHexString(
			await SHA256.HashDataAsync(model, token)) != Specification.Sha256)
			throw new InvalidDataException("The local AI model failed its integrity check.");
	}
	/// <summary>
	/// Reads the embedded JSON object that maps a file name to its hex hash. A missing resource is
	/// not checked here.
	/// </summary>
	internal static Dictionary<string, string> RuntimeHashes()
	{
		using var stream = Assembly.GetExecutingAssembly()
			.GetManifestResourceStream("AllaVia.AiRuntime")!;
		return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
	}
}

internal sealed record AiModelReply(string Text, long PeakBytes, long ElapsedMilliseconds);

internal static class LocalAiModel
{
	internal sealed class EndpointDiscovery
	{
		/// <summary>
		/// Continuations run asynchronously, so code awaiting Ready does not run inside the lock on
		/// a log-reader thread.
		/// </summary>
		private readonly TaskCompletionSource<Uri> ready =
			new(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly object gate = new();
		internal Task<Uri> Ready => ready.Task;
		/// <summary>
		/// Called for each log line from both the stdout and stderr readers at once. The lock
		/// serialises them, and only the first line containing "listening on" decides the result.
		/// </summary>
		internal void Observe(string text)
		{
			lock (gate)
			{
				if (ready.Task.IsCompleted || !text.Contains("listening on", StringComparison.Ordinal))
					return;
				var match = Regex.Match(text, @"listening on (http://[^\s]+)");
				if (!match.Success || !Uri.TryCreate(match.Groups[1].Value.TrimEnd('/'),
					UriKind.Absolute, out var uri)
					|| uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.Port <= 0
					|| uri.AbsolutePath != "/" || uri.UserInfo.Length != 0
					|| uri.Query.Length != 0 || uri.Fragment.Length != 0)
					ready.TrySetException(new InvalidDataException(
						"Local AI did not open its private connection."));
				else ready.TrySetResult(uri);
			}
		}
	}
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
	/// <summary>
	/// Field order and sizes follow the Win32 MEMORYSTATUSEX layout. Length must be set before the
	/// call.
	/// </summary>
	private struct MemoryStatus { internal uint Length, Load; internal ulong TotalPhysical,
		AvailablePhysical, TotalPage, AvailablePage, TotalVirtual, AvailableVirtual, Extended; }
	internal static string CompletionText(JsonElement json)
	{
		var choice = json.GetProperty("choices")[0];
		// Any finish reason other than "stop" is rejected, including a reply cut off at the token
		// limit.
		if (choice.GetProperty("finish_reason").GetString() != "stop")
			throw new InvalidDataException("Local AI did not finish its answer. No suggestion was applied.");
		var text = choice.GetProperty("message").GetProperty("content").GetString();
		return string.IsNullOrWhiteSpace(text) ? throw new InvalidDataException(
			"Local AI returned an empty answer. No suggestion was applied.") : text;
	}
	/// <summary>
	/// Returns the parsed document only when its root is a JSON object, and the caller must dispose
	/// it. A root array or string is disposed here and rejected.
	/// </summary>
	internal static JsonDocument ParseAnswer(string answer)
	{
		try
		{
			var document = JsonDocument.Parse(answer);
			if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
			document.Dispose();
		}
		catch (JsonException ex)
		{
			throw new InvalidDataException(
				"Local AI returned an unreadable answer. No suggestion was applied.", ex);
		}
		throw new InvalidDataException("Local AI returned an unreadable answer. No suggestion was applied.");
	}
	private static async Task<JsonDocument> ReadResponse(HttpResponseMessage response,
		CancellationToken token)
	{
		if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException(
			$"Local AI refused this request (HTTP {(int)response.StatusCode}). No suggestion was applied.");
		await using var stream = await response.Content.ReadAsStreamAsync(token);
		using var data = new MemoryStream();
		var buffer = new byte[4096];
		while (true)
		{
			var count = await stream.ReadAsync(buffer, token);
			if (count <= 0) break;
			// The 64 KiB cap is checked before each write, so an oversized reply fails without
			// being buffered whole.
			if (data.Length + count > 64 * 1024)
				throw new InvalidDataException("The local AI response was too long.");
			data.Write(buffer, 0, count);
		}
		return ParseAnswer(Encoding.UTF8.GetString(data.ToArray()));
	}
	internal static async Task<AiModelReply> AskAsync(LocalAiPack pack, string system,
		string question, Action<string> progress, CancellationToken token, byte[]? image = null)
	{
		int width = 0, height = 0;
		// The image is normalised to at most the profile's VisionPixels and returns its width and
		// height for the PNG encoding below.
		var pixels = image is null ? null : AiImages.Normalize(
			image, out width, out height, pack.Specification.VisionPixels);
		Task? drain = null;
		AiChildProcess? process = null; string endpoint;
		var started = Stopwatch.StartNew();
		// Cancelling this linked source stops the log readers and the server process; the caller's
		// token cancels it too.
		using (var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token))
		{
			try
			{
				var discovery = new EndpointDiscovery();
				// The 60-second timer bounds only the wait for the endpoint, not the request
				// itself.
				using var startup = new CancellationTokenSource(TimeSpan.FromSeconds(60));
				// Splits the log into lines at '\n' and keeps at most 4096 characters of each
				// line. A final line without a newline is never observed. It stops quietly when
				// cancelled or when the stream closes.
				async Task Observe(StreamReader reader)
				{
					try
					{
						var buffer = new char[1024];
						var line = new StringBuilder();
						while (true)
						{
							int count = await reader.ReadAsync(buffer, lifetime.Token);
							if (count <= 0) break;
							for (var i = 0; i < count; i++)
								if (buffer[i] == '\n') { var text = line.ToString(); line.Clear(); discovery.Observe(text); }
								else if (line.Length < 4096) line.Append(buffer[i]);
						}
					}
					catch (OperationCanceledException) { }
					catch (IOException) { }
					catch (ObjectDisposedException) { }
				}
				// Port 0 lets the server pick a free port, which is why the endpoint has to be
				// discovered from its log.
				var arguments = new List<string> { "--model", pack.ModelPath, "--offline", "--host",
					"127.0.0.1", "--port", "0", "--device", "none", "--threads", "2", "--ctx-size", "5120",
					"--batch-size", "512", "--ubatch-size", "512", "--parallel", "1",
					"--reasoning", "off", "--reasoning-budget", "0" };
				// The projector is loaded only when an image is sent.
				if (pixels is not null) arguments.AddRange(["--mmproj", pack.ProjectorPath!,
					"--image-min-tokens", "64", "--image-max-tokens", "1024"]);
				process = await AiChildProcess.StartAsync(Path.Combine(pack.RuntimeDirectory,
					"llama-server.exe"), [.. arguments],
					pack.Specification.ServingBytes, 2, lifetime.Token);
				// Kept separately so the finally block can wait for the stdout reader.
				drain = Observe(process.Output);
				var drains = Task.WhenAll(drain, Observe(process.Error));
				// Races three outcomes: the endpoint is found, the process exits, or 60 seconds
				// pass.
				var serving = await Task.WhenAny(discovery.Ready,
					process.ExitedBeforeAsync(startup.Token), Task.Delay(Timeout.InfiniteTimeSpan, startup.Token));
				if (serving != discovery.Ready)
				{
					// Awaiting the winner rethrows its failure. The timer's cancellation becomes
					// the "did not finish in time" message; otherwise the stop message follows.
					await serving;
					throw new InvalidDataException(
						"Local AI stopped before it could answer. Close other programs and try once more.");
				}
				// If the endpoint line was rejected, this await rethrows that connection error
				// unchanged.
				endpoint = (await discovery.Ready).ToString().TrimEnd('/');
				progress("Reading with the local AI model…");
				using var http = new HttpClient(new SocketsHttpHandler
				{
					UseProxy = false, AllowAutoRedirect = false, UseCookies = false,
					ConnectTimeout = TimeSpan.FromSeconds(5),
					SslOptions = new System.Net.Security.SslClientAuthenticationOptions
					{ CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck },
				})
				{ Timeout = TimeSpan.FromMinutes(2) };
				// Temperature 0 with top_k 1 makes the answer deterministic for the same input.
				// The image goes inline as a base64 PNG data URI.
				using var request = new HttpRequestMessage(HttpMethod.Post, endpoint
					+ "/v1/chat/completions")
				{
					Content = JsonContent.Create(new
					{
						model = "allavia", temperature = 0, top_p = 1, top_k = 1,
						max_tokens = 128, chat_template_kwargs = new { enable_thinking = false },
						messages = new object[]
						{
							new { role = "system", content = system },
							new { role = "user", content = pixels is null ? (object)question : new object[]
								{ new { type = "text", text = question },
								  new { type = "image_url", image_url = new { url =
								  "data:image/png;base64," + Convert.ToBase64String(AiImages.ToPng(
								  pixels, width, height)) } } } }
						}
					})
				};
				using var response = await http.SendAsync(request, lifetime.Token);
				using var success = await ReadResponse(response, lifetime.Token);
				// Stops the server as soon as the reply is read; the waits after it are bounded so
				// shutdown cannot hang the call.
				lifetime.Cancel();
				await process.WaitAsync(TimeSpan.FromSeconds(2));
				await drains.WaitAsync(TimeSpan.FromSeconds(1));
				return new(CompletionText(success.RootElement), process.PeakBytes, started.ElapsedMilliseconds);
			}
			catch (OperationCanceledException) when (!token.IsCancellationRequested)
			{
				throw new InvalidDataException(
					"Local AI did not finish in time. Close other programs and try once more.");
			}
			catch (Exception ex) when (ex is HttpRequestException or IOException or System.Net.Sockets.SocketException)
			{
				throw new InvalidDataException(
					"Local AI stopped before it could answer. Close other programs and try once more.", ex);
			}
			finally
			{
				// Runs on every path so the child process never outlives the call.
				lifetime.Cancel();
				if (process is not null)
				{
					await process.WaitAsync(TimeSpan.FromSeconds(2));
					if (process is not null) await process.DisposeAsync();
				}
				if (drain is not null) await drain.WaitAsync(TimeSpan.FromSeconds(1));
			}
		}
	}
	internal static async Task<string> SuggestColumnsAsync(LocalAiPack pack, string instruction,
		string data, Action<string> progress, CancellationToken token)
	{
		// Counts UTF-8 bytes, so non-ASCII headers use more of the 14,000-byte budget than their
		// character count suggests.
		if (Encoding.UTF8.GetByteCount(instruction + data) > 14_000)
			throw new InvalidDataException(
				"Too many columns for one AI request. Map some columns yourself first.");
		// The memory check comes before hashing, so a low-memory machine fails fast without
		// reading the large model file.
		var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
		if (!GlobalMemoryStatusEx(ref status) || status.AvailablePhysical < pack.Specification.FreeBytes
			|| status.AvailablePage < pack.Specification.JobBytes)
			throw new InvalidDataException(
				"There is not enough free memory for the local model. You can still map the columns yourself.");
		progress("Checking the local AI files…");
		await pack.VerifyAsync(token);
		progress("Suggesting column matches…");
		// Single-turn, non-interactive run. The instruction is the system prompt and the data
		// arrives on standard input.
		var arguments = new[] { "--model", pack.ModelPath, "--offline", "--single-turn",
			"--no-display-prompt", "--no-escape", "--color", "off", "--log-colors", "off",
			"--device", "none", "--threads", "4", "--ctx-size", "4096", "--batch-size", "256",
			"--ubatch-size", "128", "--n-predict", "768", "--temp", "0", "--reasoning", "off",
			"--system-prompt", instruction };
		using var process = AiChildProcess.Start(Path.Combine(pack.RuntimeDirectory,
			"llama-cli.exe"), arguments, pack.Specification.JobBytes);
		// A cancelled token disposes the process, which ends the pending reads and waits.
		using var cancellation = token.Register(process.Dispose);
		async Task<string> ReadAllAsync(StreamReader reader)
		{
			var result = new StringBuilder();
			var buffer = new char[2048];
			int count;
			// Each stream is capped at 128 KiB, checked before appending.
			while ((count = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
			{
				if (result.Length + count > 128 * 1024)
					throw new InvalidDataException("Local AI returned too much output.");
				result.Append(buffer, 0, count);
			}
			return result.ToString();
		}
		// Both streams are drained before any input is written, so the child cannot stall on a
		// full output pipe.
		var output = ReadAllAsync(process.Output);
		var error = ReadAllAsync(process.Error);
		await process.Input.WriteLineAsync(data.AsMemory(), token);
		await process.Input.FlushAsync(token);
		// Closing standard input marks the end of the data for the single turn.
		process.Input.Close();
		await process.WaitAsync(token);
		var text = await output;
		_ = await error;
		// Standard error is read only to keep the pipe drained. A non-zero exit code alone decides
		// failure, and stdout is returned unparsed.
		if (process.ExitCode != 0) throw new InvalidDataException(
			"Local AI could not read these headers. Choose the mappings yourself.");
		return text;
	}
}
