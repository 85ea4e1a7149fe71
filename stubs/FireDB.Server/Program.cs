// Stand-in for the FireDB server: the start command. Settings come from the environment:
// FIREDB_ADMIN_USER, FIREDB_ADMIN_PASSWORD (the first admin user; without them the server is a new,
// uninitialized one), FIREDB_ADMIN_RFID (the admin's card, optional), FIREDB_DEVICE_CODE.
using FireDB.Server;

await using var server = await FireDbServer.StartAsync(ServerSettings.FromEnvironment());
Console.WriteLine("FireDB server stand-in: https://localhost:8000/ (API), :8011 (messages), :8021 (e-mail). Ctrl+C stops.");
await server.App.WaitForShutdownAsync();
