using System;
using System.Collections.Generic;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;

namespace FENVINIX.HControl;

/// <summary>
/// The parameter, poll and command half of DiscoveredDevice. Not carried out yet: each request is
/// logged as an error, and a callback that carries a success flag is answered with false.
/// </summary>
internal partial class DiscoveredDevice
{
    public void GetParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback)
    {
        _logger.Error()?.Invoke($"not available : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name}");
    }

    public void SetParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback)
    {
        _logger.Error()?.Invoke($"not available : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name}");
    }

    public void SubscribeParameters(string containerJson, Action<ParameterInfo[]> callback)
    {
        _logger.Error()?.Invoke($"not available : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} containerJson = {containerJson}");
    }

    public void UnsubscribeParameters(string containerJson, Action<ParameterInfo[]> callback)
    {
        _logger.Error()?.Invoke($"not available : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} containerJson = {containerJson}");
    }

    public void SubscribePoll(string poll, string format, IEnumerable<string> parameters, Action<string, bool, string, string[]> callback)
    {
        _logger.Error()?.Invoke($"not available : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} poll = {poll}");
        callback?.Invoke(poll, false, "not available", []);
    }

    public void UnsubscribePoll(string poll, Action<bool, string> callback)
    {
        _logger.Error()?.Invoke($"not available : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} poll = {poll}");
        callback?.Invoke(false, "not available");
    }

    public void Poll(string poll)
    {
        _logger.Error()?.Invoke($"not available : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} poll = {poll}");
    }

    public void ExecuteCommand(CommandInfo command, Action<CommandInfo> callback)
    {
        _logger.Error()?.Invoke($"not available : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name}");
    }

    public void ExecuteRawCommand(string command, Action<string> callback)
    {
        _logger.Error()?.Invoke($"not available : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} command = {command}");
    }
}
