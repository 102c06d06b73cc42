/*
 * Bridges browser JavaScript to a ControlApiConnection. Responses are pushed to the page's
 * dotNetInterop.fromDotNet function, and requests invoked from JavaScript are passed on to the
 * connection. After Close, both directions are dropped silently. The flag is volatile because the
 * connection's background response loop reads it.
 */
using System.Text.Json;

using Microsoft.JSInterop;


namespace FENVINIX.ControlApi.Server
{

public class ControlApiConnectionForJavaScript
{
	public ControlApiConnectionForJavaScript(IJSRuntime javaScriptRuntime, ControlApiConnection connection)
	{
		Connection = connection;
		Connection.OnResponse = response =>
		{
			if (_closed == false)
			{
				return javaScriptRuntime.InvokeVoidAsync("dotNetInterop.fromDotNet", response).AsTask();
			}

			return Task.CompletedTask;
		};
	}


	// Thread-safe information.
	public ControlApiConnection Connection { get; init; }


	[JSInvokable]
	public void ProcessRequest(JsonElement request)
	{
		if (_closed == false)
		{
			Connection.ProcessRequest(request);
		}
	}


	public void Close()
	{
		_closed = true;
	}


	private volatile bool _closed;
}

}
