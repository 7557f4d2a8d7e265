/*
 * Runs GPU profile operations in a child instance of the same executable, passing a JSON request
 * and a JSON response through files in a fresh temp folder. Run is the parent side, used by Probe,
 * Read and Write. Execute is the child side, started with --gpu-worker; it picks an NVIDIA or AMD
 * session from the key and always tries to write a response carrying any error text. A write is
 * checked twice in the child: the stored context must match beforehand, and a read-back must equal
 * the request.
 */
namespace OptiControl;

/// <summary>Wykonuje operacje na profilach GPU w osobnym procesie roboczym.</summary>
public sealed class WorkerGpuProfileApi : IGpuProfileApi
{
    public sealed class Request { public string Operation { get; set; } = ""; public string Key { get; set; } = ""; public GpuSettingState? State { get; set; } }
    public sealed class Response { public GpuProbeResult? Probe { get; set; } public GpuSettingState? State { get; set; } public string Error { get; set; } = ""; }
    private Response Run(Request request)
    {
        // A new GUID folder per call keeps concurrent or leftover runs from sharing request and
        // response files.
        string directory = Path.Combine(Path.GetTempPath(), "OptiControl-Gpu-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory); string requestPath = Path.Combine(directory, "request.json"), responsePath = Path.Combine(directory, "response.json");
        try
        {
            File.WriteAllText(requestPath, Json.Encode(request));
            string executable = Environment.ProcessPath ?? throw new IOException("Brak hosta procesu.");
            var arguments = new List<string>();
            // When the host is dotnet, the entry assembly path must come first so the child starts
            // this program and not the bare host.
            if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) arguments.Add(AppHost.EntryAssemblyPath);
            arguments.AddRange(new[] { "--gpu-worker", requestPath, responsePath });
            var result = ProcessCommandRunner.Run(executable, arguments, 20000);
            // Checks run in this order: a missing response file, then worker error text, then a
            // nonzero exit code without error text.
            if (!File.Exists(responsePath)) throw new IOException("Sterownik nie zakończył operacji GPU. Kod procesu: " + result.ExitCode);
            var response = Json.Decode<Response>(File.ReadAllText(responsePath));
            if (response.Error.Length > 0) throw new InvalidOperationException(response.Error);
            if (result.ExitCode != 0) throw new IOException("Operacja GPU nie została potwierdzona.");
            return response;
        }
        finally { try { File.Delete(requestPath); File.Delete(responsePath); Directory.Delete(directory); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
    public GpuProbeResult Probe() => Run(new Request { Operation = "probe" }).Probe ?? throw new IOException("Brak raportu GPU.");
    public GpuSettingState Read(string key) => Run(new Request { Operation = "read", Key = key }).State ?? throw new IOException("Brak odczytu GPU.");
    /// <summary>
    /// The read-back state in the response is discarded, because Execute has already compared it
    /// with the request.
    /// </summary>
    public void Write(string key, GpuSettingState state) => Run(new Request { Operation = "write", Key = key, State = state });
    public static int Execute(string input, string output)
    {
        var response = new Response();
        try
        {
            var request = Json.Decode<Request>(File.ReadAllText(input));
            if (request.Operation == "probe") response.Probe = NativeGpuProfiles.Probe();
            else
            {
                IGpuNativeSession session = GpuCatalog.Parse(request.Key).Vendor == "nvidia" ? new NvidiaProfileSession() : new AmdProfileSession();
                using (session)
                {
                    if (request.Operation == "read") response.State = session.Read(request.Key);
                    else if (request.Operation == "write" && request.State is not null)
                    {
                        // Refuses to write if the related settings differ from the context that
                        // the caller built its state from.
                        if (!GpuCatalog.ContextEquals(session.Read(request.Key), request.State)) throw new InvalidOperationException("Powiązane ustawienia GPU zmieniły się poza aplikacją. Nie nadpisano ich.");
                        session.Write(request.Key, request.State);
                        response.State = session.Read(request.Key);
                        if (!GpuCatalog.Equal(response.State, request.State)) throw new IOException("Sterownik nie potwierdził ustawienia GPU.");
                    }
                    else throw new ArgumentException("Nieprawidłowe żądanie GPU.");
                }
            }
        }
        catch (Exception ex) { response.Error = ex.Message; }
        // Written even when the operation failed, so the parent receives the error text; exit code
        // 1 marks failure.
        File.WriteAllText(output, Json.Encode(response));
        return response.Error.Length == 0 ? 0 : 1;
    }
}
