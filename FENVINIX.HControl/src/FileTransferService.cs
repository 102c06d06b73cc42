/*
 * Bridges three native file-transfer notifications (get file, put file and block) to managed
 * Action properties. Initialize registers the three delegate fields with the native driver of the
 * host device. From then on, native code calls back with a UTF-8 JSON buffer, which is parsed and
 * converted to FileTransferInfo or FileTransferBlockInfo before the matching property is invoked.
 * Uninitialize clears each managed property and unregisters its native callback by passing null.
 * Every driver lookup casts the host's Driver to Driver, so a different driver type yields a null
 * handle in logs and fails at the registration calls.
 */
using System;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.HControl;

class FileTransferService : IFileTransferService
{
    readonly LocalDevice _host;
    readonly ILogger _logger;

    /// <summary>
    /// Delegate instances handed to native code are kept in fields so they stay reachable while
    /// registered; a delegate created inline at the registration call could be garbage-collected
    /// while native code still holds a pointer to it.
    /// </summary>
    Interop.StringInDelegate _getFileCallback;
    Interop.StringInDelegate _putFileCallback;
    Interop.StringInDelegate _blockCallback;

    /// <summary>
    /// Read on every native notification, so a consumer can assign or replace these at any time
    /// without registering again; a null property means the parsed notification is dropped.
    /// </summary>
    public Action<FileTransferInfo>? GetFileCallback { get; set; }
    public Action<FileTransferInfo>? PutFileCallback { get; set; }
    public Action<FileTransferBlockInfo>? BlockCallback { get; set; }

    /// <summary>
    /// Only binds the private handlers to the interop delegate fields; nothing reaches the driver
    /// until Initialize runs.
    /// </summary>
    public unsafe FileTransferService(LocalDevice host)
    {
        _host = host;
        _logger = _host._loggerFactory?.CreateLogger<FileTransferService>()!;
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");

        _getFileCallback = GetFileCallbackPrivate;
        _putFileCallback = PutFileCallbackPrivate;
        _blockCallback = BlockCallbackPrivate;
    }
    /// <summary>
    /// Registers the get-file, put-file and block handlers in that order and throws on the first
    /// non-zero code, leaving any handler registered before it in place.
    /// </summary>
    internal void Initialize()
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");

        int code = Interop.file_transfer_service_get_file_callback((_host.Driver as Driver)!.DangerousGetHandle(), _getFileCallback, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {code}");
        }
        code = Interop.file_transfer_service_put_file_callback((_host.Driver as Driver)!.DangerousGetHandle(), _putFileCallback, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {code}");
        }
        code = Interop.file_transfer_service_block_callback((_host.Driver as Driver)!.DangerousGetHandle(), _blockCallback, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {code}");
        }
    }
    /// <summary>
    /// Each managed property is cleared before its native counterpart is unregistered, so a
    /// notification that still arrives in between finds no consumer to invoke. A non-zero code
    /// throws at once, leaving the remaining native callbacks registered.
    /// </summary>
    internal void Uninitialize()
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");

        GetFileCallback = null;

        int code = Interop.file_transfer_service_get_file_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {code}");
        }
        PutFileCallback = null;

        code = Interop.file_transfer_service_put_file_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {code}");
        }
        BlockCallback = null;

        code = Interop.file_transfer_service_block_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {code}");
        }
    }

    /// <summary>
    /// Invoked from native code; the buffer is read only during this call. A null pointer or zero
    /// length is ignored. Every exception, whether from parsing, conversion or the consumer's
    /// handler, is logged and swallowed so none propagates back into native code.
    /// </summary>
    unsafe void GetFileCallbackPrivate(byte* containerJson, nuint containerJsonLength)
    {
        try
        {
            _logger.Debug()?.Invoke($"GetFileCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}");
            if (containerJson == null || containerJsonLength == 0) return;

            JsonElement json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength));
            GetFileCallback?.Invoke(FileTransferInfoJson.FromJson(json));
        }
        catch (Exception ex)
        {
            _logger.Error()?.Invoke($"exception = {ex.Message}");
        }
    }
    /// <summary>
    /// Same flow as the get-file handler, but raises PutFileCallback with a FileTransferInfo.
    /// </summary>
    unsafe void PutFileCallbackPrivate(byte* containerJson, nuint containerJsonLength)
    {
        try
        {
            _logger.Debug()?.Invoke($"PutFileCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}");
            if (containerJson == null || containerJsonLength == 0) return;

            JsonElement json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength));
            PutFileCallback?.Invoke(FileTransferInfoJson.FromJson(json));
        }
        catch (Exception ex)
        {
            _logger.Error()?.Invoke($"exception = {ex.Message}");
        }
    }
    /// <summary>
    /// Same flow again, but converts the JSON with FileTransferBlockInfoJson and raises
    /// BlockCallback with a FileTransferBlockInfo.
    /// </summary>
    unsafe void BlockCallbackPrivate(byte* containerJson, nuint containerJsonLength)
    {
        try
        {
            _logger.Debug()?.Invoke($"BlockCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}");
            if (containerJson == null || containerJsonLength == 0) return;

            JsonElement json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength));
            BlockCallback?.Invoke(FileTransferBlockInfoJson.FromJson(json));
        }
        catch (Exception ex)
        {
            _logger.Error()?.Invoke($"exception = {ex.Message}");
        }
    }
}
