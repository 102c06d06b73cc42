/*
 * Holds one configured action group, keyed by its Path, and routes parameter writes and
 * subscription requests to the rule objects built from its JSON. InitializeDependencies stores the
 * service provider that InitializeData later hands to each new rule, so it has to be called first
 * for the rules to receive it. InitializeData reads the path and builds at most one input rule and
 * one output rule, and UninitializeData tears them down again. Parameter writes go to every rule
 * present, while subscription calls are forwarded only when exactly one rule exists.
 */
namespace FENVINIX.Foundation;

using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

public class ActionGroup : ISupportSetParameters, ISupportSubscribeParameters
{
  private readonly ILoggerFactory? _loggerFactory;
  private readonly ILogger<ActionGroup>? _logger;

  /// <summary>
  /// Set by InitializeDependencies and read when rules are created in InitializeData. After
  /// UninitializeDependencies, rules created later receive null.
  /// </summary>
  private IServiceProvider? _serviceProvider;

  /// <summary>
  /// Guards initialisation and teardown. The parameter and subscription methods read the rule
  /// properties without taking it.
  /// </summary>
  private readonly object _syncLock = new ();

  public ActionGroup(ILoggerFactory? loggerFactory)
  {
    _loggerFactory = loggerFactory;
    _logger = _loggerFactory?.CreateLogger<ActionGroup>();
    _logger.Debug()?.Invoke("");
  }

  #region public properties
  /// <summary>
  /// Path forms part of the primary key
  /// </summary>
  public string Path { get; private set; }

  public IActionGroupRule? InputRule { get; private set; }

  public IActionGroupRule? OutputRule { get; private set; }
  #endregion

  public void InitializeDependencies(IServiceProvider serviceProvider)
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");
      _serviceProvider = serviceProvider;
    }
  }

  public void UninitializeDependencies()
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");
      _serviceProvider = null;
    }
  }

  public void InitializeData(JsonElement jsonActionGroup)
  {
    void LoadInputRule()
    {
      this.InputRule = null;
      string? inputRule = jsonActionGroup.GetOptionalPropertyString("inputRule");
      // Only these four values create an aggregate rule, and a missing property or any other value
      // leaves InputRule null. The whole group element is passed on, not just this property, so
      // the rule reads its own settings from it.
      if (inputRule == "maximum" || inputRule == "minimum" || inputRule == "average" || inputRule == "majority")
      {
        ActionGroupRuleAggregate inputRuleAggregate = new (_loggerFactory);
        // Uses whatever provider is stored at this moment, which is why InitializeDependencies
        // must run before InitializeData.
        inputRuleAggregate.InitializeDependencies(_serviceProvider);
        inputRuleAggregate.InitializeData(jsonActionGroup);
        this.InputRule = inputRuleAggregate;
      }
    }

    void LoadOutputRule()
    {
      this.OutputRule = null;
      // Only "exec" builds an output rule, and any other value leaves OutputRule null.
      if (jsonActionGroup.GetOptionalPropertyString("outputRule") == "exec")
      {
        ActionGroupRuleExec outputRuleExec = new (_loggerFactory);
        outputRuleExec.InitializeDependencies(_serviceProvider);
        outputRuleExec.InitializeData(jsonActionGroup);
        this.OutputRule = outputRuleExec;
      }
    }

    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");
      // This is the key the cache stores the group under and the value SetParameter matches
      // against.
      this.Path = jsonActionGroup.GetMandatoryPropertyStringNonEmpty("path");
      LoadInputRule();
      LoadOutputRule();
    }
  }

  public void UninitializeData()
  {
    lock (_syncLock)
    {
      _logger.Debug()?.Invoke("");
      // Each rule releases its data before its dependencies, the reverse of how it was set up. It
      // is then cleared so that later calls forward nothing.
      this.InputRule?.UninitializeData();
      this.InputRule?.UninitializeDependencies();
      this.InputRule = null;
      this.OutputRule?.UninitializeData();
      this.OutputRule?.UninitializeDependencies();
      this.OutputRule = null;
    }
  }

  public bool SetParameter(string asset, ParameterInfo parameter)
  {
    _logger.Debug()?.Invoke($"{asset} | {parameter}");
    // Only the asset "$" is handled, and any other asset returns false without reaching the rules.
    if (!string.Equals(asset, "$", StringComparison.Ordinal))
    {
      return false;
    }
    // The match ignores case, so a parameter path "ABC" matches a group Path "abc".
    if (!string.Equals(parameter.Path, this.Path, StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }
    // Unlike the subscription methods, the parameter goes to both rules when both exist. True is
    // returned after a path match even when neither rule exists.
    this.InputRule?.SetParameter(asset, parameter);
    this.OutputRule?.SetParameter(asset, parameter);
    return true;
  }

  public List<SubscriptionCacheTypes.SubscriptionResult> RemoveSubscriberNonPoll(string subscriber)
  {
    _logger.Debug()?.Invoke(subscriber ?? "");
    List<SubscriptionCacheTypes.SubscriptionResult> results = new ();
    // The call is forwarded only when exactly one rule is present. With both rules or neither, the
    // empty list created above is returned.
    if (this.InputRule != null && this.OutputRule == null)
    {
      results = this.InputRule.RemoveSubscriberNonPoll(subscriber);
    }
    else if (this.InputRule == null && this.OutputRule != null)
    {
      results = this.OutputRule.RemoveSubscriberNonPoll(subscriber);
    }
    _logger.Debug()?.Invoke($"{subscriber} result = {results.Count}");
    return results;
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll> RemoveSubscriberPoll(string subscriber)
  {
    _logger.Debug()?.Invoke(subscriber ?? "");
    List<SubscriptionCacheTypes.SubscriptionResultPoll> results = new ();
    if (this.InputRule != null && this.OutputRule == null)
    {
      results = this.InputRule.RemoveSubscriberPoll(subscriber);
    }
    else if (this.InputRule == null && this.OutputRule != null)
    {
      results = this.OutputRule.RemoveSubscriberPoll(subscriber);
    }
    _logger.Debug()?.Invoke($"{subscriber} result = {results.Count}");
    return results;
  }

  public List<SubscriptionCacheTypes.SubscriptionResult>? SubscribeParameterNonPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    // Stays null rather than becoming an empty list when there is not exactly one rule.
    List<SubscriptionCacheTypes.SubscriptionResult>? result = null;
    if (this.InputRule != null && this.OutputRule == null)
    {
      result = this.InputRule.SubscribeParameterNonPoll(subscriber, asset, path, format, publishNotify, attributeNotify);
    }
    else if (this.InputRule == null && this.OutputRule != null)
    {
      result = this.OutputRule.SubscribeParameterNonPoll(subscriber, asset, path, format, publishNotify, attributeNotify);
    }
    _logger.Debug()?.Invoke($"{subscriber} result = {result?.Count}");
    return result;
  }

  public List<SubscriptionCacheTypes.SubscriptionResult>? UnsubscribeParameterNonPoll(string subscriber, string asset, string path, string format)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    List<SubscriptionCacheTypes.SubscriptionResult>? result = null;
    if (this.InputRule != null && this.OutputRule == null)
    {
      result = this.InputRule.UnsubscribeParameterNonPoll(subscriber, asset, path, format);
    }
    else if (this.InputRule == null && this.OutputRule != null)
    {
      result = this.OutputRule.UnsubscribeParameterNonPoll(subscriber, asset, path, format);
    }
    _logger.Debug()?.Invoke($"{subscriber} result = {result?.Count}");
    return result;
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? SubscribeParameterPoll(string subscriber, string asset, string path, string format, Action<JsonElement> publishNotify, Action<string, JsonElement> attributeNotify)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    // Same single-rule dispatch as the non-poll variant, so the result is null with both rules or
    // neither.
    List<SubscriptionCacheTypes.SubscriptionResultPoll>? result = null;
    if (this.InputRule != null && this.OutputRule == null)
    {
      result = this.InputRule.SubscribeParameterPoll(subscriber, asset, path, format, publishNotify, attributeNotify);
    }
    else if (this.InputRule == null && this.OutputRule != null)
    {
      result = this.OutputRule.SubscribeParameterPoll(subscriber, asset, path, format, publishNotify, attributeNotify);
    }
    _logger.Debug()?.Invoke($"{subscriber} result = {result?.Count}");
    return result;
  }

  public List<SubscriptionCacheTypes.SubscriptionResultPoll>? UnsubscribeParameterPoll(string subscriber, string asset, string path, string format)
  {
    _logger.Debug()?.Invoke($"{subscriber} | {asset} | {path} | {format}");
    List<SubscriptionCacheTypes.SubscriptionResultPoll>? result = null;
    if (this.InputRule != null && this.OutputRule == null)
    {
      result = this.InputRule.UnsubscribeParameterPoll(subscriber, asset, path, format);
    }
    else if (this.InputRule == null && this.OutputRule != null)
    {
      result = this.OutputRule.UnsubscribeParameterPoll(subscriber, asset, path, format);
    }
    _logger.Debug()?.Invoke($"{subscriber} result = {result?.Count}");
    return result;
  }
}
