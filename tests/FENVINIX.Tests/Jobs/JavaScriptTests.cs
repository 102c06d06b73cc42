using System.Collections.Concurrent;
using System.Reflection;
using FENVINIX.ControlApi.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;

namespace FENVINIX.Tests.Jobs;

/// <summary>
/// The app's own page: no web view runs here, so the test makes the calls ControlAppFrontEnd and MainPage make,
/// on a ControlApp built in this process with the host's Essentials stand-ins (ControlApp's constructor reads
/// AppInfo and VersionTracking). Nothing touches MauiProgram (its single-instance mutex) or the working folder;
/// the app is not initialized, so the handlers answer from an app without storage or device.
/// </summary>
public class JavaScriptTests
{
    /// <summary>Records every call the .NET side makes into the page's script.</summary>
    private sealed class RecordingJSRuntime : IJSRuntime
    {
        public readonly BlockingCollection<(string Identifier, object[] Args)> Calls = new();

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object[] args)
        {
            Calls.Add((identifier, args));
            return ValueTask.FromResult<TValue>(default);
        }

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object[] args) => InvokeAsync<TValue>(identifier, args);
    }

    /// <summary>A page whose script is not loaded: every call fails.</summary>
    private sealed class FailingJSRuntime : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object[] args) =>
            ValueTask.FromException<TValue>(new JSException($"Could not find '{identifier}'"));

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object[] args) => InvokeAsync<TValue>(identifier, args);
    }

    /// <summary>Keeps what is posted to it, as a renderer's context would get an async void method's exception.</summary>
    private sealed class RecordingContext : SynchronizationContext
    {
        public readonly List<Exception> Exceptions = [];

        public override void Post(SendOrPostCallback callback, object state)
        {
            try { callback(state); } catch (Exception e) { Exceptions.Add(e); }
        }
    }

    private static ControlApp.ControlApp NewApp()
    {
        // The Essentials' preferences are only written while the constructor reads VersionTracking.
        var folder = Directory.CreateTempSubdirectory("fenvinix-js-").FullName;
        MauiHost.Essentials.Install(folder, new MauiHost.MainThreadDispatcher(), TextReader.Null, TextWriter.Null);
        var app = new ControlApp.ControlApp(new ServiceCollection().AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance).BuildServiceProvider());
        Directory.Delete(folder, true);
        return app;
    }

    private static JsonElement Request(string topic, string command, string commandId) =>
        JsonSerializer.SerializeToElement(new { connectionId = "page", topic, commandId, data = new { command } });

    [Fact]
    public void PageConnection_RepliesThroughFromDotNet_UntilClosedAndDisposed()
    {
        var app = NewApp();

        var javaScript = new RecordingJSRuntime();
        var connection = app.CreateControlApiConnectionForJavaScript(javaScript);

        connection.ProcessRequest(Request("LOCAL_DEVICE_HOST", "GetDisplayName", "1"));
        connection.ProcessRequest(Request("APPLICATION", "LoadError", "2"));

        var replies = new List<JsonNode>();
        while (replies.Count < 2)
        {
            Assert.True(javaScript.Calls.TryTake(out var call, TimeSpan.FromSeconds(10)));
            Assert.Equal("dotNetInterop.fromDotNet", call.Identifier);
            var message = Assert.IsType<JsonObject>(Assert.Single(call.Args));
            replies.AddRange(message["type"]?.GetValue<string>() == "batched" ? message["messages"].AsArray() : [message]);
        }
        Assert.Equal("FENVINIX Control", (string)replies.Single(r => (string)r["commandId"] == "1")["data"]["value"]);
        Assert.Equal(200, (int)replies.Single(r => (string)r["commandId"] == "2")["status"]);

        // Closed, then disposed, as MainPage.DisposeControlApiConnection does: the page's requests stop at the
        // bridge, and the disposed connection has no handlers left to answer even a request handed to it directly.
        connection.Close();
        connection.ProcessRequest(Request("LOCAL_DEVICE_HOST", "GetDisplayName", "3"));
        app.DisposeControlApiConnectionForJavaScript(connection);
        connection.Connection.OnResponse = response =>
        {
            javaScript.Calls.Add(("connection", [response]));
            return Task.CompletedTask;
        };
        connection.Connection.ProcessRequest(Request("LOCAL_DEVICE_HOST", "GetDisplayName", "4"));
        Assert.False(javaScript.Calls.TryTake(out _, TimeSpan.FromMilliseconds(500)));
    }

    /// <summary>
    /// The front end's first render hands the page's connection to the script; a page whose script fails that call
    /// keeps running, and its connection is released.
    /// </summary>
    [Fact]
    public void FrontEnd_FirstRender_WhenTheScriptCallFails_ReleasesTheConnection_AndThrowsNothing()
    {
        var app = NewApp();
        var services = new ServiceCollection().AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance).AddSingleton(app).BuildServiceProvider();
        var page = new ControlApp.MainPage(services, "front-end");
        var frontEnd = new ControlApp.ControlAppFrontEnd();
        // What the renderer sets, injects and calls.
        void Set(string name, object value) => typeof(ControlApp.ControlAppFrontEnd).GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(frontEnd, value);
        Set("Page", page);
        Set("View", "front-end");
        Set("_controlApp", app);
        Set("_javaScriptRuntime", new FailingJSRuntime());

        var context = new RecordingContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            typeof(ControlApp.ControlAppFrontEnd).GetMethod("OnAfterRender", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(frontEnd, [true]);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        Assert.Empty(context.Exceptions);
        Assert.Null(typeof(ControlApp.MainPage).GetField("_controlApiConnection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page));
    }
}
