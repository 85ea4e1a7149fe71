// Stand-in for the local assistant service: the start command (http://127.0.0.1:8765/, or the port
// given as the first argument). It keeps what it is sent in memory; its answers are plainly a
// stand-in's, made from the request and the context the app published.
using FireDB.Assistant;

await using var service = await AssistantService.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 8765);
Console.WriteLine($"Assistant service stand-in: http://127.0.0.1:{service.Port}/. Ctrl+C stops.");
await service.App.WaitForShutdownAsync();
