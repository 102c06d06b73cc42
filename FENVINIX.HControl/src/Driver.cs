/*
 * Wraps a native driver object as a SafeHandle and forwards most operations to Interop functions
 * that return an int error code, turning any nonzero code into an exception carrying the handle
 * and code. The constructor creates the native object, turns IPv6 off and registers two callbacks
 * through which native code reports listeners being added or removed. Only those callbacks add or
 * remove entries in the observable Listeners collection, so AddListener and the remove methods
 * change it only when native code calls back; Delete clears it. Getters that return strings or
 * JSON receive the bytes through a callback and read captured locals once the native call has
 * returned.
 */
using System.Collections.Concurrent;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;

namespace FENVINIX.HControl;

// ReSharper disable ArrangeObjectCreationWhenTypeEvident

internal class Driver : SafeHandle, IDriver
{
	/// <summary>
	/// Supplies the logger factory and the native logging callback passed on every Interop call.
	/// </summary>
	private readonly LocalDevice _host;
	private readonly ILogger? _logger;

	private readonly ObservableCollection<IPEndPoint> _listeners = [];
	/// <summary>
	/// These delegates are kept in fields so the managed objects stay referenced for as long as
	/// this Driver is, while native code holds pointers to them.
	/// </summary>
	private readonly Interop.StringInIntInDelegate _listenerAddedCallback;
	private readonly Interop.StringInIntInDelegate _listenerRemovedCallback;

	/// <summary>
	/// The base is built with a zero handle, so the first debug line logs zero; the real pointer is
	/// set only after driver_create succeeds.
	/// </summary>
	public unsafe Driver(IntPtr ptrNativeStorage, IntPtr ptrNativeLocalState, LocalDevice host) : base(IntPtr.Zero, true)
	{
		_host = host;
		_logger = _host._loggerFactory?.CreateLogger<Driver>();
		_logger.Debug()?.Invoke($"handle = {handle:x}");
		int nativeError =
			Interop.driver_create(ptrNativeStorage, ptrNativeLocalState, out IntPtr ptrNativeHandle,
				host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception(
				$"HControl interoperability error : storage = {ptrNativeStorage:x} ptrNativeLocalState = {ptrNativeLocalState:x} code = {nativeError}");
		}

		// From here on, a failure leaves a valid handle set on this object even though the
		// constructor throws.
		SetHandle(ptrNativeHandle);
		_logger.Debug()?.Invoke($"handle = {handle:x}");

		// IPv6 use is switched off unconditionally right after creation, before any listener or
		// callback exists.
		nativeError =
			Interop.driver_use_ip6(handle, false, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}

		// Callers get a read-only view of the same collection, so they see every change the
		// callbacks make and can observe it through its change events.
		Listeners = new ReadOnlyObservableCollection<IPEndPoint>(_listeners);

		// Runs on whatever thread native code uses to report a new listener; the address arrives
		// as ipDataLength bytes that IPAddress.Parse reads as text, and the port is widened to
		// int.
		_listenerAddedCallback = (ipData, ipDataLength, port) =>
		{
			try
			{
				_logger.Debug()?.Invoke(
					$"ListenerAddedCallback >> handle = {handle:x} ipData = {ipData != null} ipDataLength = {ipDataLength} port = {port}");
				IPEndPoint listener = new(IPAddress.Parse(new ReadOnlySpan<byte>(ipData, (int)ipDataLength)), (int)port);
				_logger.Debug()?.Invoke(
					$"ListenerAddedCallback >> handle = {handle:x} IpEndPoint = {listener.Address}:{listener.Port}");
				// IPEndPoint equality compares address and port, so a second report of the same
				// endpoint is ignored rather than producing a duplicate entry.
				if (_listeners.Contains(listener))
				{
					return;
				}

				_listeners.Add(listener);
			}
			catch (Exception exception)
			{
				_logger.Error()?.Invoke("exception = " + exception.Message);
			}
		};

		// Mirrors the added callback; removing an endpoint that is not in the collection leaves it
		// unchanged.
		_listenerRemovedCallback = (ipData, ipDataLength, port) =>
		{
			try
			{
				_logger.Debug()?.Invoke(
					$"ListenerRemovedCallback >> handle = {handle:x} ipData = {ipData != null} ipDataLength = {ipDataLength} port = {port}");
				IPEndPoint listener = new(IPAddress.Parse(new ReadOnlySpan<byte>(ipData, (int)ipDataLength)), (int)port);
				_logger.Debug()?.Invoke(
					$"ListenerRemovedCallback >> handle = {handle:x} IpEndPoint = {listener.Address}:{listener.Port}");
				_listeners.Remove(listener);
			}
			catch (Exception exception)
			{
				_logger.Error()?.Invoke("exception = " + exception.Message);
			}
		};

		// The two registrations happen last, after Listeners exists, so a callback fired during
		// registration already has a collection to update.
		nativeError = Interop.driver_listener_added_callback(handle, _listenerAddedCallback,
			_host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}

		nativeError = Interop.driver_listener_removed_callback(handle, _listenerRemovedCallback,
			_host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public override bool IsInvalid
	{
		get
		{
			_logger.Debug()?.Invoke($"handle = {handle:x} IsClosed = {IsClosed}");
			// A zero pointer is the only value treated as invalid.
			return handle == IntPtr.Zero;
		}
	}

	/// <summary>
	/// Only clears the stored pointer; the native object is destroyed in Delete, which marks the
	/// handle invalid itself before calling driver_delete.
	/// </summary>
	protected override bool ReleaseHandle()
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} IsClosed = {IsClosed} IsInvalid = {IsInvalid}");
		handle = IntPtr.Zero;
		return true;
	}

	public void Run()
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} IsClosed = {IsClosed} IsInvalid = {IsInvalid}");
		// Throws on a nonzero native code; how long this call blocks is decided by the native
		// side.
		int nativeError = Interop.driver_run(handle, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	/// <summary>
	/// Order matters: callbacks are unregistered first by passing null so native code stops calling
	/// into the delegates, then the managed list is cleared, and only then is the native object
	/// deleted.
	/// </summary>
	public void Delete()
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} IsClosed = {IsClosed} IsInvalid = {IsInvalid}");
		int nativeError =
			Interop.driver_listener_added_callback(handle, null!, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}

		nativeError =
			Interop.driver_listener_removed_callback(handle, null!, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}

		_listeners.Clear();
		// The pointer is copied because SetHandleAsInvalid marks this SafeHandle closed without
		// calling ReleaseHandle, and driver_delete still needs the value.
		IntPtr ptrNativeHandle = handle;
		SetHandleAsInvalid();
		nativeError = Interop.driver_delete(ptrNativeHandle, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {ptrNativeHandle:x} code = {nativeError}");
		}
	}

	public unsafe string WorkingDirectory
	{
		get
		{
			_logger.Debug()?.Invoke($"handle = {handle:x}");
			string directory = string.Empty;
			// The callback must run before driver_get_working_directory returns, because directory
			// is read right after; if it never runs, or gets null or zero length, the result is an
			// empty string.
			int nativeError =
				Interop.driver_get_working_directory(handle,
					(data, length) =>
					{
						// Bytes are decoded as UTF-8 using exactly the reported length.
						directory = (data == null || length == 0)
							? string.Empty
							: Encoding.UTF8.GetString(new ReadOnlySpan<byte>(data, (int)length));
					},
					_host._loggerNativeCallback);
			if (nativeError != 0)
			{
				throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
			}

			return directory;
		}
		set
		{
			_logger.Debug()?.Invoke($"handle = {handle:x} value = {value}");
			// The string is handed to the native call as is; how it is marshalled and validated is
			// decided by the Interop declaration and the native side.
			int nativeError = Interop.driver_set_working_directory(handle, value, _host._loggerNativeCallback);
			if (nativeError != 0)
			{
				throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
			}
		}
	}

	public DeviceDefinitions.TlsLevel TlsLevel
	{
		get
		{
			_logger.Debug()?.Invoke($"handle = {handle:x}");
			int nativeError =
				Interop.crypto_info_get_tls_level(handle, out uint level, _host._loggerNativeCallback);
			if (nativeError != 0)
			{
				throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
			}

			// The native uint is cast without a range check, so a value with no matching TlsLevel
			// member comes back as an undefined enum value.
			return (DeviceDefinitions.TlsLevel)level;
		}
		set
		{
			_logger.Debug()?.Invoke($"handle = {handle:x} value = {value}");
			int nativeError =
				Interop.crypto_info_set_tls_level(handle, (uint)value, _host._loggerNativeCallback);
			if (nativeError != 0)
			{
				throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
			}
		}
	}

	public bool DumpTraffic
	{
		// Write-only: there is no getter, so the current setting cannot be read back through this
		// property.
		set
		{
			_logger.Debug()?.Invoke($"handle = {handle:x} value = {value}");
			int nativeError = Interop.driver_dump_traffic(handle, value, _host._loggerNativeCallback);
			if (nativeError != 0)
			{
				throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
			}
		}
	}

	/// <summary>
	/// Filled and emptied only by the native callbacks and by Delete.
	/// </summary>
	public ReadOnlyObservableCollection<IPEndPoint> Listeners { get; }

	public void AddListener(IPAddress ip, int port)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} ip = {ip} port = {port}");
		int nativeError =
			Interop.driver_add_listener(handle, ip.ToString(), (ushort)port, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void AddAllListeners(int port)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} port = {port}");
		// Binds the given port on whatever addresses the native side chooses; each resulting
		// listener is reported through the added callback.
		int nativeError =
			Interop.driver_add_all_listeners(handle, (ushort)port, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void RemoveListener(IPAddress ip, int port)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} ip = {ip} port = {port}");
		int nativeError =
			Interop.driver_remove_listener1(handle, ip.ToString(), (ushort)port, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void RemoveListener(IPAddress ip)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} ip = {ip}");
		// No port is passed, unlike the two-argument overload, so this call hands the native side
		// only the textual address.
		int nativeError =
			Interop.driver_remove_listener2(handle, ip.ToString(), _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void RemoveAllListeners()
	{
		_logger.Debug()?.Invoke($"handle = {handle:x}");
		// Takes no port at all, while the overload below restricts removal to a single port.
		int nativeError = Interop.driver_remove_all_listeners1(handle, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void RemoveAllListeners(int port)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} port = {port}");
		int nativeError =
			Interop.driver_remove_all_listeners2(handle, (ushort)port, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void AddInterface(string mac, int port)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} mac = {mac} port = {port}");
		// The mac string is passed to the native side unparsed.
		int nativeError =
			Interop.driver_add_interface(handle, mac, (ushort)port, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void RemoveInterface(string mac)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} mac = {mac}");
		int nativeError =
			Interop.driver_remove_interface1(handle, mac, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void RemoveInterface(string mac, int port)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} mac = {mac} port = {port}");
		int nativeError =
			Interop.driver_remove_interface2(handle, mac, (ushort)port, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public unsafe (string hostname, InterfaceInfo[] interfaces) ListInterfaces()
	{
		_logger.Debug()?.Invoke($"handle = {handle:x}");
		string resultHostName = string.Empty;
		// Stays default when native code reports no interface data or never calls the callback;
		// that default is what FromJsonArray then receives.
		System.Text.Json.JsonElement resultInterfaces = default;
		int nativeError =
			Interop.driver_list_interfaces(handle,
				(dataHostName, dataHostNameLength, dataInterfaces, dataInterfacesLength) =>
				{
					resultHostName = (dataHostName == null || dataHostNameLength == 0)
						? string.Empty
						: Encoding.UTF8.GetString(new ReadOnlySpan<byte>(dataHostName, (int)dataHostNameLength));
					// The interface bytes are parsed as one JSON document of the given length;
					// malformed JSON throws from inside the callback.
					resultInterfaces =
						(dataInterfaces == null || dataInterfacesLength == 0)
							? default
							: System.Text.Json.JsonElement.Parse(new ReadOnlySpan<byte>(dataInterfaces, (int)dataInterfacesLength));
				},
				_host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}

		_logger.Debug()?.Invoke($"handle = {handle:x} hostName = {resultHostName} interfaces = {resultInterfaces}");
		// The hostname and interface list come from one native callback invocation, so both
		// describe the same snapshot.
		return (resultHostName, InterfaceInfoJson.FromJsonArray(resultInterfaces));
	}

	public void AddNetwork(string network, int port)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} network = {network} port = {port}");
		int nativeError =
			Interop.driver_add_network(handle, network, (ushort)port, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void RemoveNetwork(string network)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} network = {network}");
		int nativeError =
			Interop.driver_remove_network2(handle, network, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void RemoveNetwork(string network, int port)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} network = {network} port = {port}");
		int nativeError =
			Interop.driver_remove_network1(handle, network, (ushort)port, _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}

	public void UseNetworks(string netPrimary, int portPrimary, string netSecondary, int portSecondary)
	{
		_logger.Debug()?.Invoke($"handle = {handle:x} primary = {netPrimary} : {portPrimary} secondary = {netSecondary} : {portSecondary}");
		int nativeError =
			Interop.driver_use_networks(handle, netPrimary, (ushort)portPrimary, netSecondary, (ushort)portSecondary,  _host._loggerNativeCallback);
		if (nativeError != 0)
		{
			throw new Exception($"HControl interoperability error : handle = {handle:x} code = {nativeError}");
		}
	}
}
