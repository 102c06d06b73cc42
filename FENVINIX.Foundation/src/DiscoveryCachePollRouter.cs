/*
 * Routes poll results by poll name to the DiscoveryCacheHandler subscribed under that name. The
 * map is a ConcurrentDictionary, so subscribe, unsubscribe and callbacks need no external lock,
 * and each poll name maps to one handler.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation
{
    internal class DiscoveryCachePollRouter
    {
        private readonly ILogger? _logger;

        protected readonly ConcurrentDictionary<string, DiscoveryCacheHandler> _polls = [];

        public DiscoveryCachePollRouter(ILoggerFactory loggerFactory) // loggerFactory can be null
        {
            _logger = loggerFactory?.CreateLogger<DiscoveryCachePollRouter>();
            _logger.Debug()?.Invoke("");
        }

        public void SubscribePoll(string poll, DiscoveryCacheHandler discoveryCacheHandler)
        {
            _logger.Debug()?.Invoke($"poll = {poll} id = {discoveryCacheHandler.DiscoveryInfo?.Id} name = {discoveryCacheHandler.DiscoveryInfo?.Name}");
            // TryAdd keeps an existing entry, so subscribing a poll name twice leaves the first
            // handler in place until UnsubscribePoll removes it.
            _polls.TryAdd(poll, discoveryCacheHandler);
        }

        public void UnsubscribePoll(string poll)
        {
            _logger.Debug()?.Invoke($"poll = {poll}");
            _polls.TryRemove(poll, out _);
        }

        public void PollCallback(string poll, JsonElement values)
        {
            _logger.Debug()?.Invoke($"poll = {poll} values = {values}");

            // A poll with no subscriber, or one already unsubscribed, is dropped here after the
            // first log line.
            if (!_polls.TryGetValue(poll, out var discoveryCacheHandler))
                return;

            _logger.Debug()?.Invoke($"handler : id = {discoveryCacheHandler.DiscoveryInfo?.Id} name = {discoveryCacheHandler.DiscoveryInfo?.Name} poll = {poll} values = {values}");

            discoveryCacheHandler?.PollCallback(poll, values);
        }
    }
}
