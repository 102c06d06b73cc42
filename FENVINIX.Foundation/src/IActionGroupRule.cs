/*
 * An action group rule that sets and subscribes to parameters. Its setup comes in two paired
 * steps: dependencies taken from a service provider, and data taken from an action group's JSON.
 * Each step has a matching Uninitialize call.
 */
using System;
using System.Text.Json;

namespace FENVINIX.Foundation;

// ---------------------------------------------------------------------------------------------------------------------
// <summary>Interface: ActionGroupRule.</summary>
// ---------------------------------------------------------------------------------------------------------------------
public interface IActionGroupRule : ISupportSetParameters, ISupportSubscribeParameters
{
    // initialization
    void InitializeDependencies(IServiceProvider serviceProvider);
    void UninitializeDependencies();

    void InitializeData(JsonElement jsonActionGroup);
    void UninitializeData();
}
