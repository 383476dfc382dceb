// Starts the web API stand-in: dotnet run --project stubs/ApiServer -- <prefix> <seed.json>
using System;
using System.Threading;

ApiServer.Start(args[0], args[1]);
Console.WriteLine($"API stand-in listening on {args[0]}");
Thread.Sleep(Timeout.Infinite);
