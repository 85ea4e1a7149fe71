// Stand-in for the Ollama model server: the start command (http://127.0.0.1:11434/); the models it
// lists are its arguments (e.g. `dotnet run --project stubs/FireDB.Ollama llama3.2:3b`).
using FireDB.Ollama;

await using var server = await OllamaServer.StartAsync(args);
Console.WriteLine("Ollama stand-in: http://127.0.0.1:11434/. Ctrl+C stops.");
await server.App.WaitForShutdownAsync();
