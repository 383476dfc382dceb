using System;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A scene built by the example's scene builder, pointed at a free loopback port where the API
/// stand-in runs once StartServer is called.
/// </summary>
public class TestScene : IDisposable
{
    public readonly string prefix;
    public readonly Scene scene;

    public TestScene(bool serverUp = true)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/";
        probe.Stop();
        if (serverUp)
            StartServer();
        scene = Scene.Build(prefix);
    }

    public void StartServer() => ApiServer.Start(prefix, "seed.json");

    /// <summary>Makes a call that hands one result to its callback and runs frames until it comes.</summary>
    public static T Await<T>(Action<Action<T>> call)
    {
        T result = default;
        bool done = false;
        call(value => { result = value; done = true; });
        Assert.True(EngineHost.RunUntil(() => done, 15), "no result came");
        return result;
    }

    public void Dispose() => scene.Unload();
}
