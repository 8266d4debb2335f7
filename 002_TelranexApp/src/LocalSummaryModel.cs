/*
 * Runs a local llama-server process to answer summary prompts, choosing between the 4B and 9B
 * models from the card's dedicated memory and a stored speed measurement.
 * ChooseForThisComputerAsync saves a choice, measures the 9B model once through AskLeasedAsync
 * with benchmark set, and makes sure a usable model is downloaded. Each request goes through
 * AskLeasedAsync under one gate, which reuses or restarts the single Server and falls back once to
 * the 4B model on the CPU when the card fails. After each request an idle timer is armed;
 * ReleaseIdleAsync later stops the server if no request holds the gate.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>Built-in Qwen3.5 models served by a local llama-server through its OpenAI-compatible endpoint, which enforces a requested answer shape.</summary>
public sealed class LocalSummaryModel(ModelManager models) : ILanguageModel, IAsyncDisposable {
    /// <summary>
    /// Sent as max_tokens on every request; an answer that reaches it ends with finish_reason
    /// "length", and Content then trims it to the last complete line.
    /// </summary>
    const int AnswerTokens = 6000;

    /// <summary>How long an idle server may keep its memory before it is released.</summary>
    static readonly TimeSpan IdleLifetime = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Follows ModelInUse, so it can change when the stored choice or the backend changes, not only
    /// after a download.
    /// </summary>
    public bool Ready => models.IsReady(ModelInUse);

    /// <summary>The server enforces the requested shape exactly. An invalid shape fails as a model failure instead of ending with truncated prose.</summary>
    public bool AnswersInShape => true;

    /// <summary>
    /// The trailing separator is trimmed first so GetDirectoryName returns the parent:
    /// "C:\data\models\" becomes "C:\data\models", then "C:\data".
    /// </summary>
    string DataDirectory => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(models.ModelDirectory))!;

    /// <summary>The 9B model only once this computer has measured it without rejecting it, the backend is automatic and the model is downloaded; otherwise the 4B model.</summary>
    internal string ModelInUse => SummaryModelChoice.Load(DataDirectory) is { Model: ModelCatalog.SummaryLarge, HourSeconds: { }, Rejected: false } && models.SummaryGpu.Backend == "auto" && models.IsReady(ModelCatalog.SummaryLarge) ? ModelCatalog.SummaryLarge : ModelCatalog.Summary;

    (int Context, int Part) Reading(string model) => SummaryModelChoice.Reading(model, SummaryModelChoice.Load(DataDirectory)?.DedicatedMegabytes ?? 0);

    /// <summary>
    /// Uses the stored memory size, or 0 when no choice is stored yet.
    /// </summary>
    public int PartCharacters => Reading(ModelInUse).Part;

    /// <summary>
    /// True only while ChooseForThisComputerAsync runs; the event fires on entry and again after
    /// the lock is released.
    /// </summary>
    internal bool IsPreparing => preparing;
    internal event EventHandler? PreparationChanged;

    /// <summary>Chooses the model for the graphics card's dedicated memory (given by the caller or read here). A changed memory size chooses again. A 9B choice is prepared and measured once; the 4B model is downloaded whenever the chosen model is not ready.</summary>
    internal async Task ChooseForThisComputerAsync(CancellationToken cancellationToken, long? dedicatedMegabytes = null) {
        // Without the summary runtime nothing is chosen or downloaded, and ReadinessProblem
        // reports the missing engine.
        if (!models.HasRuntime(ModelCatalog.Summary)) return;
        // Serializes choices so two concurrent calls cannot both save a choice or start the same
        // preparation.
        await selection.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            preparing = true;
            PreparationChanged?.Invoke(this, EventArgs.Empty);
            // The memory query runs on the thread pool, off the calling thread.
            long memory = dedicatedMegabytes ?? await Task.Run(GraphicsMemory.DedicatedMegabytes, cancellationToken).ConfigureAwait(false);
            SummaryModelChoice? existing = SummaryModelChoice.Load(DataDirectory);
            // A stored choice is kept only while the memory size matches; a new size resets
            // HourSeconds and Rejected, so the 9B model is measured again.
            if (existing is null || existing.DedicatedMegabytes != memory)
                SummaryModelChoice.Save(DataDirectory, existing = new SummaryModelChoice(SummaryModelChoice.For(memory), memory, HourSeconds: null, Rejected: false));
            // PrepareLargeModelAsync swallows preparation failures itself, so the readiness check
            // below still runs after a failed 9B attempt.
            if (existing is { Model: ModelCatalog.SummaryLarge, Rejected: false } && models.SummaryGpu.Backend == "auto") await PrepareLargeModelAsync(existing, cancellationToken).ConfigureAwait(false);
            // While the 9B model is unmeasured, ModelInUse is still the 4B model, so this
            // downloads it whenever it is missing.
            if (!Ready) await EnsureSmallModelAsync(cancellationToken).ConfigureAwait(false);
        } finally {
            // Reset in finally so a failure or cancellation never leaves IsPreparing set.
            preparing = false;
            selection.Release();
            PreparationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    async Task EnsureSmallModelAsync(CancellationToken token) {
        // Shared with the CPU fallback in AskLeasedAsync; readiness is checked again after
        // waiting, so a second waiter skips a download that just finished.
        await smallModelDownload.WaitAsync(token).ConfigureAwait(false);
        try { if (!models.IsReady(ModelCatalog.Summary)) await models.EnsureReadyAsync(ModelCatalog.Summary, token).ConfigureAwait(false); } finally { smallModelDownload.Release(); }
    }

    async Task PrepareLargeModelAsync(SummaryModelChoice choice, CancellationToken token) {
        // Reaching the 9B model in use means it is measured, accepted and downloaded, so nothing
        // is left to do.
        if (ModelInUse == ModelCatalog.SummaryLarge) return;
        try {
            // Only an explicit false answer from the probe stops here.
            if (await LiteModeProbe.HasUsableSummaryGpuAsync(models.SummaryServerPath, token).ConfigureAwait(false) == false) return;
            if (!models.IsReady(ModelCatalog.SummaryLarge)) await models.EnsureReadyAsync(ModelCatalog.SummaryLarge, token).ConfigureAwait(false);
            // A choice that already has a measurement needs only the download; measuring happens
            // once per memory size.
            if (choice.HourSeconds is not null || models.SummaryGpu.Backend != "auto") return;
            const string System = "Answer in one short sentence.";
            // The sentence repeated 120 times gives a long prefill and the one-sentence answer a
            // short generation, so both rates are reported.
            string benchmarkPrompt = string.Join(' ', Enumerable.Repeat("The team reviewed the plan for the next quarter and agreed on the priorities for each group.", 120)) + "\n\nWhat was reviewed?";
            (string _, (double Prefill, double Generation)? speed) = await AskLeasedAsync(System, benchmarkPrompt, null, token, benchmark: true).ConfigureAwait(false);
            // No speed comes back when the backend is not automatic or the reply lacks usable
            // timings; nothing is saved and the next choice tries again.
            if (speed is not { } measured) return;
            double seconds = SummaryModelChoice.SecondsForAnHour(measured.Prefill, measured.Generation);
            // A rejected choice keeps ModelInUse on the 4B model, and ChooseForThisComputerAsync
            // skips preparation until the memory size changes.
            SummaryModelChoice.Save(DataDirectory, choice with { HourSeconds = seconds, Rejected = seconds > SummaryModelChoice.HourLimitSeconds });
        } catch (Exception failure) when (IsPreparationFailure(failure, token)) { }
    }

    /// <summary>
    /// A cancellation not requested through the token, such as a request limit, counts as a failure
    /// and is swallowed; the caller's own cancellation propagates.
    /// </summary>
    internal static bool IsPreparationFailure(Exception exception, CancellationToken token) => exception is ProcessingFailure or HttpRequestException or IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException || exception is OperationCanceledException && !token.IsCancellationRequested;

    internal string? ReadinessProblem => Ready ? null : models.HasRuntime(ModelCatalog.Summary)
        ? Localized.T("The local summary model is not downloaded. Download it in Settings › Summaries, then try again.", "Il modello locale per i riassunti non è scaricato. Scaricalo da Impostazioni › Riassunti, poi riprova.")
        : Localized.T("The local summary engine is missing. Reinstall Telranex, then try again.", "Manca il motore locale per i riassunti. Reinstalla Telranex, poi riprova.");

    /// <summary>Asks without a requested answer shape.</summary>
    public Task<string> AskAsync(string system, string prompt, CancellationToken cancellationToken) => AskInShapeAsync(system, prompt, null, cancellationToken);

    public async Task<string> AskInShapeAsync(string system, string prompt, string? shape, CancellationToken cancellationToken) {
        // A missing model fails permanently before any server is started.
        string? problem = ReadinessProblem;
        if (problem is not null) throw new ProcessingFailure(FailureKind.Permanent, problem);
        return (await AskLeasedAsync(system, prompt, shape, cancellationToken).ConfigureAwait(false)).Answer;
    }

    /// <summary>Summary requests take turns, and each holds a transcription batch lease while it runs. A server left idle is released after the idle lifetime.</summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// No client timeout because each request sets its own RequestLimit through a linked token.
    /// </summary>
    readonly HttpClient http = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// server and idle are read and replaced only while the gate is held.
    /// </summary>
    Server? server;
    Timer? idle;
    readonly SemaphoreSlim selection = new(1, 1), smallModelDownload = new(1, 1);
    /// <summary>
    /// Volatile because IsPreparing reads it without taking the selection lock.
    /// </summary>
    volatile bool preparing;

    /// <summary>Runs one request on a server for the current backend and model, starting one if needed. A benchmark always uses the 9B model and answers nothing unless the backend is automatic.</summary>
    async Task<(string Answer, (double Prefill, double Generation)? Speed)> AskLeasedAsync(string system, string prompt, string? shape, CancellationToken token, bool benchmark = false) {
        // Holding the gate keeps the server from being swapped or released while a request uses
        // it.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try {
            // The timer is dropped so it cannot release the server about to be used; the finally
            // block arms a new one.
            idle?.Dispose(); idle = null;
            // A card that fails to start or crashes falls back once to the 4B model on the CPU, and the card is marked failed.
            string? suspect = null;
            while (true) {
                // A set suspect means the card already failed once in this call, so the second
                // pass runs on the CPU.
                string backend = suspect is null ? models.SummaryGpu.Backend : "cpu";
                // Benchmarks never set suspect, because both fallback filters exclude them, so
                // this returns only when the configured backend is not automatic.
                if (benchmark && backend != "auto") return ("", null);
                // CPU runs always use the 4B model.
                string model = benchmark ? ModelCatalog.SummaryLarge : backend == "auto" ? ModelInUse : ModelCatalog.Summary;
                // When the 9B model was in use the card is marked failed at once; otherwise it is
                // marked only after the CPU answer succeeds.
                if (suspect is not null && ModelInUse == ModelCatalog.SummaryLarge) models.SummaryGpu.MarkFailed(suspect);
                if (suspect is not null && !models.IsReady(ModelCatalog.Summary)) {
                    try { await EnsureSmallModelAsync(token).ConfigureAwait(false); } catch (Exception failure) when (IsPreparationFailure(failure, token)) {
                        throw new ProcessingFailure(FailureKind.Permanent, Localized.T("Couldn’t download the fallback summary model. Retry in Settings › Summaries.", "Impossibile scaricare il modello alternativo per i riassunti. Riprova in Impostazioni › Riassunti."), failure);
                    }
                }
                using IDisposable lease = await models.CpuTranscription.EnterBatchAsync(token).ConfigureAwait(false);
                // A running server is reused only for the same backend and model and while its
                // process is alive.
                if (server is { } running && (running.Backend != backend || running.Model != model || running.Exited)) { server = null; await running.DisposeAsync().ConfigureAwait(false); }
                try {
                    server ??= await Server.StartAsync(models, backend, model, Reading(model).Context, token).ConfigureAwait(false);
                } catch (ProcessingFailure failure) when (!benchmark && backend == "auto" && !token.IsCancellationRequested) {
                    // Retries once on the CPU; on that pass the backend is "cpu", the filter is
                    // false and the start failure propagates.
                    suspect = "summary start: " + failure.Message; continue;
                }
                // The start on the line above assigned server, so it is not null here.
                Server current = server!;
                try {
                    string answer = await current.AskAsync(http, system, prompt, shape, token).ConfigureAwait(false);
                    if (suspect is not null) models.SummaryGpu.MarkFailed(suspect);
                    return (answer, current.LastSpeed);
                } catch (Exception exception) when (exception is not OperationCanceledException || !token.IsCancellationRequested) {
                    server = null;
                    // A server that died or failed without an error reply failed this card; the next run may be the CPU fallback.
                    bool crashed = current.Exited || exception is HttpRequestException { StatusCode: null or >= HttpStatusCode.InternalServerError };
                    await current.DisposeAsync().ConfigureAwait(false);
                    // Requiring a null suspect limits the fallback to one retry.
                    if (!benchmark && current.Backend == "auto" && crashed && suspect is null) { suspect = "summary run: " + exception.Message; continue; }
                    // A cancellation reaching here was not requested by the caller, so it is
                    // reported as transient.
                    throw exception as ProcessingFailure ?? new ProcessingFailure(exception is OperationCanceledException ? FailureKind.Transient : FailureKind.Model, Localized.T("The local summary model failed: ", "Il modello locale per i riassunti non è riuscito: ") + exception.Message);
                } catch (OperationCanceledException) {
                    // The caller cancelled; the server may still be working on the request, so it
                    // is discarded.
                    server = null;
                    await current.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
        } finally {
            // A one-shot timer, armed only when a server remains.
            if (server is not null) idle = new(_ => _ = ReleaseIdleAsync(), null, IdleLifetime, Timeout.InfiniteTimeSpan);
            gate.Release();
        }
    }

    /// <summary>
    /// A request running past this limit fails as transient with "stopped answering".
    /// </summary>
    static readonly TimeSpan RequestLimit = TimeSpan.FromMinutes(60);

    /// <summary>Reads the answer of a chat completion. An answer cut off at the output budget ends at the last complete line.</summary>
    internal static string Content(JsonElement completion) {
        JsonElement choice = completion.GetProperty("choices")[0];
        string content = choice.GetProperty("message").GetProperty("content").GetString() ?? "";
        // Only a "length" finish trims; "a\nb\nhal" becomes "a\nb".
        if (choice.TryGetProperty("finish_reason", out JsonElement reason) && reason.ValueKind == JsonValueKind.String && reason.GetString() == "length") {
            int newline = content.LastIndexOf('\n');
            // With no newline, or one only at index 0, the content is kept whole.
            if (newline > 0) content = content[..newline];
        }
        return content;
    }

    async Task ReleaseIdleAsync() {
        // Does not wait: if a request holds the gate, the release is skipped and that request's
        // finally arms a new timer.
        if (!await gate.WaitAsync(0).ConfigureAwait(false)) return;
        try {
            Server? stopping = server; server = null;
            if (stopping is not null) await stopping.DisposeAsync().ConfigureAwait(false);
        } finally { gate.Release(); }
    }

    public async ValueTask DisposeAsync() {
        // Waits for any running request before stopping the server; the client is disposed after
        // the gate is released.
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            idle?.Dispose();
            if (server is not null) await server.DisposeAsync().ConfigureAwait(false);
            server = null;
        } finally { gate.Release(); }
        http.Dispose();
    }

    /// <summary>A resident llama-server run for one request at a time. A dead process fails the request; the next request starts a new one (readiness is only HTTP).</summary>
    sealed class Server : IAsyncDisposable {
        readonly Process process;
        readonly Task drain;
        readonly int port;
        /// <summary>
        /// Random per server and sent as the bearer token on every request.
        /// </summary>
        readonly string key;
        public string Backend { get; }
        public string Model { get; }
        public (double Prefill, double Generation)? LastSpeed { get; private set; }

        public bool Exited => process.HasExited;

        Server(Process process, int port, string key, string backend, string model) {
            this.process = process;
            this.port = port;
            this.key = key;
            Backend = backend;
            Model = model;
            // Reading its output keeps a full pipe from ever blocking it.
            drain = Task.WhenAll(DrainAsync(process.StandardOutput), DrainAsync(process.StandardError));
        }

        static async Task DrainAsync(StreamReader reader) {
            char[] buffer = new char[4096];
            // Ends when the pipe closes after exit; an IOException from a killed process is
            // ignored.
            try { while (await reader.ReadAsync(buffer, CancellationToken.None).ConfigureAwait(false) > 0) { } } catch (IOException) { }
        }

        public static async Task<Server> StartAsync(ModelManager models, string backend, string model, int contextTokens, CancellationToken token) {
            // Asks the system for a free loopback port and releases it for the server to bind.
            int port = FreePort();
            // 24 random bytes become 48 lowercase hex characters.
            string key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            ProcessStartInfo info = new(models.SummaryServerPath) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = models.SummaryRuntimeDirectory,
            };
            // Binds to loopback only, with one parallel slot, no web UI, no prompt cache in RAM
            // and a reasoning budget of 0.
            foreach (string argument in new[] {
                "-m", models.ModelPath(model), "--host", "127.0.0.1", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "--api-key", key, "--no-webui", "-np", "1", "--cache-ram", "0", "-c", contextTokens.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-t", ComputeBudget.BatchThreads.ToString(System.Globalization.CultureInfo.InvariantCulture), "--jinja", "--reasoning-budget", "0"
            }) info.ArgumentList.Add(argument);
            // The automatic backend offloads every layer; the CPU backend uses no device.
            foreach (string argument in backend == "auto" ? new[] { "-ngl", "999" } : new[] { "--device", "none", "-ngl", "0" }) info.ArgumentList.Add(argument);
            // Both are removed so values in the app's environment do not reach the server
            // alongside its arguments.
            info.Environment.Remove("LLAMA_ARG_HF_REPO");
            info.Environment.Remove("LLAMA_API_KEY");
            Process started;
            // A null from Process.Start becomes an IOException so both cases fail the same
            // permanent way.
            try { started = Process.Start(info) ?? throw new IOException("no process"); } catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception) {
                throw new ProcessingFailure(FailureKind.Permanent, Localized.T("Could not start the local summary model: ", "Impossibile avviare il modello locale per i riassunti: ") + exception.Message);
            }
            ChildProcessJob.Attach(started);
            // Idle priority where the platform allows it.
            try { started.PriorityClass = ProcessPriorityClass.Idle; } catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            // Built before the health wait so output draining starts at once and the catch below
            // can dispose it.
            Server server = new(started, port, key, backend, model);
            try {
                // Loading may take up to 5 minutes, polled every 500 ms with 5 seconds per health
                // check.
                DateTime limit = DateTime.UtcNow + TimeSpan.FromMinutes(5);
                using HttpClient check = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };
                while (true) {
                    token.ThrowIfCancellationRequested();
                    // A card that cannot run the model makes the server exit; waiting out the timeout would hide that.
                    if (started.HasExited) throw new ProcessingFailure(FailureKind.Permanent, Localized.T($"The local summary model exited while loading ({started.ExitCode}).", $"Il modello locale per i riassunti si è chiuso durante il caricamento ({started.ExitCode})."));
                    try {
                        using HttpResponseMessage health = await check.GetAsync($"http://127.0.0.1:{port}/health", token).ConfigureAwait(false);
                        if (health.IsSuccessStatusCode) return server;
                    } catch (HttpRequestException) { } catch (TaskCanceledException) when (!token.IsCancellationRequested) { }
                    if (DateTime.UtcNow > limit) throw new ProcessingFailure(FailureKind.Permanent, Localized.T("The local summary model did not finish loading.", "Il modello locale per i riassunti non ha finito di caricarsi."));
                    await Task.Delay(500, token).ConfigureAwait(false);
                }
            } catch {
                // Any failure, including cancellation, kills the process before rethrowing.
                await server.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        public async Task<string> AskAsync(HttpClient http, string system, string prompt, string? shape, CancellationToken token) {
            // A shape answers at temperature 0; the request turns off the model's thinking pass.
            Dictionary<string, object?> body = new() {
                ["messages"] = new[] { new { role = "system", content = system }, new { role = "user", content = prompt } },
                ["temperature"] = 0.3, ["top_p"] = 0.9, ["max_tokens"] = LocalSummaryModel.AnswerTokens,
                ["chat_template_kwargs"] = new { enable_thinking = false },
            };
            // Unshaped requests keep temperature 0.3.
            if (shape is not null) body["temperature"] = 0;
            // llama-server enforces the requested shape natively; an invalid document fails instead of being extracted from raw text.
            if (shape is not null) body["response_format"] = new { type = "json_schema", json_schema = new { name = "answer", strict = true, schema = JsonDocument.Parse(shape).RootElement } };
            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Either the caller or the limit cancels; the filter below tells them apart by the
            // caller's token.
            limit.CancelAfter(RequestLimit);
            HttpResponseMessage response;
            try {
                using HttpRequestMessage request = new(HttpMethod.Post, $"http://127.0.0.1:{port}/v1/chat/completions") { Content = JsonContent.Create(body) };
                request.Headers.Authorization = new("Bearer", key);
                response = await http.SendAsync(request, limit.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                throw new ProcessingFailure(FailureKind.Transient, Localized.T("The local summary model stopped answering.", "Il modello locale per i riassunti ha smesso di rispondere."));
            }
            using (response) {
                // The status code is kept on the exception so AskLeasedAsync can tell 5xx replies
                // from 4xx.
                if (!response.IsSuccessStatusCode) throw new HttpRequestException($"llama-server {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(token).ConfigureAwait(false)}", null, response.StatusCode);
                // llama-server reports prompt and generation tokens per second with every reply.
                JsonElement reply = await response.Content.ReadFromJsonAsync<JsonElement>(token).ConfigureAwait(false);
                // LastSpeed changes only when both rates are positive; otherwise the previous
                // value stays.
                if (reply.TryGetProperty("timings", out JsonElement timings)
                    && timings.TryGetProperty("prompt_per_second", out JsonElement promptRate) && promptRate.TryGetDouble(out double prefill)
                    && timings.TryGetProperty("predicted_per_second", out JsonElement predicted) && predicted.TryGetDouble(out double generation)
                    && prefill > 0 && generation > 0)
                    LastSpeed = (prefill, generation);
                return Content(reply);
            }
        }

        static int FreePort() {
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            // The listener is stopped in finally so the port is free again when the server starts.
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }

        public async ValueTask DisposeAsync() {
            // Kills the whole tree; an InvalidOperationException means the process ended between
            // the check and the kill.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // The exit closes the pipes, so the drain finishes before the process is disposed.
            await process.WaitForExitAsync().ConfigureAwait(false);
            await drain.ConfigureAwait(false);
            process.Dispose();
        }
    }
}
