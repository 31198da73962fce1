// Stand-in for the update server that UpdateManager asks, for tests and local tries only. It
// serves one folder of installers named by version (1.2.0.exe) on 127.0.0.1: update-check.php
// answers the newest of them, and each installer is served at its own name.
// Usage: dotnet run --project stubs/UpdateServer -- <folder> <port>
using System.Net;
using System.Text.Json;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: UpdateServer <folder> <port>");
    return 1;
}

string folder = Path.GetFullPath(args[0]);
string prefix = $"http://127.0.0.1:{int.Parse(args[1])}/";

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Listening on {prefix}");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        await HandleAsync(context.Request, context.Response);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex.Message);
        context.Response.StatusCode = 500;
    }
    finally
    {
        context.Response.Close();
    }
}

async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
{
    string name = Uri.UnescapeDataString(request.Url!.AbsolutePath.TrimStart('/'));

    if (name == "update-check.php")
    {
        var latest = Directory.GetFiles(folder, "*.exe")
            .Select(path => (Path: path, Version: Version.TryParse(Path.GetFileNameWithoutExtension(path), out var version) ? version : null))
            .Where(installer => installer.Version != null)
            .OrderByDescending(installer => installer.Version)
            .FirstOrDefault();
        if (latest.Path == null)
        {
            response.StatusCode = 404;
            return;
        }

        var installer = new FileInfo(latest.Path);
        string notesPath = Path.ChangeExtension(installer.FullName, ".txt");
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            latestVersion = latest.Version!.ToString(),
            downloadUrl = prefix + Uri.EscapeDataString(installer.Name),
            fileSize = installer.Length,
            releaseDate = installer.LastWriteTime.ToString("yyyy-MM-dd"),
            changelog = File.Exists(notesPath)
                ? File.ReadAllLines(notesPath).Where(line => line.Trim().Length > 0).ToArray()
                : Array.Empty<string>()
        });
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        return;
    }

    // Only files directly in the folder are served.
    string filePath = Path.Combine(folder, Path.GetFileName(name));
    if (name.Length == 0 || !File.Exists(filePath))
    {
        response.StatusCode = 404;
        return;
    }

    using var file = File.OpenRead(filePath);
    response.ContentType = "application/octet-stream";
    response.ContentLength64 = file.Length;
    await file.CopyToAsync(response.OutputStream);
}
