/*
 * Keeps parameter subscriptions tied to whichever page a storage parameter names as active.
 * LoadBindings reads bindings for each page from a JSON file into poll and non-poll lists keyed by
 * page name. InitializeDependencies, InitializeData and Start set up the instance and subscribe
 * the current page, and UninitializeData tears it down. Each change of the page parameter reaches
 * SubscribeNotify, which subscribes the new page at once. It then arms a one-shot three-second
 * timer whose pass releases the other pages, asking the caches first and retrying any refused
 * page. A version counter and _syncLock stop a timer pass that would run across a later subscribe
 * or teardown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Configuration;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace FENVINIX.Foundation
{
    /// <summary>
    /// Each instance follows a single page parameter in a single storage. Every field below is
    /// changed only under _syncLock, except the version counter, which is changed through
    /// Interlocked.
    /// </summary>
    public class SubscribeParametersNotifyActivePage
    {
        protected readonly ILogger? _logger;

        public SubscribeParametersNotifyActivePage(ILoggerFactory? loggerFactory)
        {
            // _logger stays null when no factory is given.
            _logger = loggerFactory?.CreateLogger<SubscribeParametersNotifyActivePage>();
            _logger.Debug()?.Invoke($"");

            // Due time and period are both Infinite, so the timer starts disarmed. Only the Change
            // calls arm it, and each arming fires once.
            _unsubscribeTimer = new Timer(UnsubscribeNotify, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Maps a page name to its bindings that lack "poll": true. Its keys are also the pages
        /// that release passes walk.
        /// </summary>
        Dictionary<string, List<SubscribeInfo>> _subscribesNonPoll = new Dictionary<string, List<SubscribeInfo>>();
        /// <summary>
        /// Maps a page name to its bindings marked "poll": true.
        /// </summary>
        Dictionary<string, List<SubscribeInfo>> _subscribesPoll = new Dictionary<string, List<SubscribeInfo>>();

        protected readonly object _syncLock = new object();
        /// <summary>
        /// A fresh GUID for each instance. It prefixes every subscriber key, so "&lt;id&gt;|Main"
        /// from one instance never matches another instance's "Main".
        /// </summary>
        private string _subscriberId = Guid.NewGuid().ToString();
        private SubscribeParametersNotify? _subscribeParametersNotify = null;
        private SubscriptionCache? _subscriptionCache = null;
        private SubscriptionCachePoll? _subscriptionCachePoll = null;
        private IStorage? _storage = null;
        private string? _activePagePath = null;
        private string? _activePage = null;
        private readonly Timer _unsubscribeTimer = null;
        /// <summary>
        /// The subscribers the last release pass was refused for. The retry pass takes them again,
        /// so pages refused at teardown, whose bindings are cleared by then, are still released.
        /// </summary>
        private List<string> _refusedSubscribers = [];
        /// <summary>
        /// Both SubscribeNotify and UninitializeData raise this before taking the lock. A timer
        /// pass that read it earlier sees the change and drops out.
        /// </summary>
        private UInt64 _unsubscribeVersion = 0;

        public void InitializeDependencies(IServiceProvider serviceProvider)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"_subscriberId = {_subscriberId}");

                // GetService returns null for an unregistered service. Every later use goes
                // through ?., so a missing service just skips its subscribe, remove or release
                // check.
                _subscribeParametersNotify = serviceProvider.GetService<SubscribeParametersNotify>();
                _subscriptionCache = serviceProvider.GetService<SubscriptionCache>();
                _subscriptionCachePoll = serviceProvider.GetService<SubscriptionCachePoll>();
            }
        }

        public void UninitializeDependencies()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"_subscriberId = {_subscriberId}");

                _subscribeParametersNotify = null;
                _subscriptionCache = null;
                _subscriptionCachePoll = null;
            }
        }

        public void InitializeData(IStorage storage, string pathActivePage, string fileBindings)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"_subscriberId = {_subscriberId} pathActivePage = {pathActivePage} fileBindings = {fileBindings}");

                // LoadBindings adds or replaces entries by page name and does not clear the maps.
                // Pages from an earlier call stay until UninitializeData clears them.
                LoadBindings(fileBindings);

                // Removing the handler from the earlier storage before adding it keeps one
                // registration. Calling InitializeData again on the same storage would otherwise
                // raise StorageParameterChanged twice for each change.
                if (_storage != null)
                    _storage.ParameterChangedCallback -= StorageParameterChanged;
                _storage = storage;
                _activePagePath = pathActivePage;
                // The reset makes the next SubscribeNotify treat the page as new even when the
                // parameter still names the same page, so that page is subscribed again.
                _activePage = null;
                if (_storage != null)
                    _storage.ParameterChangedCallback += StorageParameterChanged;
            }
        }

        public void Start()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"_subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion}");

                // Passing false subscribes the current page without arming a release pass. The
                // lock is already held, and Monitor is reentrant, so SubscribeNotify can take it
                // again.
                SubscribeNotify(false);
            }
        }

        public void UninitializeData()
        {
            // The increment comes before the lock, so a timer pass already waiting on the lock
            // with the old value returns without doing anything.
            Interlocked.Increment(ref _unsubscribeVersion);
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"_subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion}");

                if (_storage != null)
                    _storage.ParameterChangedCallback -= StorageParameterChanged;

                // No active-page filter applies here, so every bound page is released, the active
                // one included. Pages the caches refuse land in _refusedSubscribers and rearm the
                // timer.
                UnsubscribeNotify(_subscribesNonPoll.Keys.Select(elem => $"{_subscriberId}|{elem}").ToList());

                _storage = null;
                _activePagePath = null;
                _activePage = null;

                // Once the maps are cleared, a later timer pass finds only _refusedSubscribers to
                // release.
                _subscribesNonPoll.Clear();
                _subscribesPoll.Clear();
            }
        }

        private void LoadBindings(string fileBindings)
        {
            _logger.Debug()?.Invoke($"_subscriberId = {_subscriberId} fileBindings = {fileBindings}");

            var objBindings = JsonExtensions.LoadElementFromFile(fileBindings, _logger);

            // An Undefined element ends the load and leaves the maps unchanged.
            if (objBindings.ValueKind == JsonValueKind.Undefined)
                return;

            var objPages = objBindings.GetOptionalProperty("pages");

            if (objPages.ValueKind != JsonValueKind.Array)
                return;

            foreach (var objPage in objPages.EnumerateArray())
            {
                var name = objPage.GetOptionalPropertyString("name");

                // An entry with a missing or empty name is skipped.
                if (!string.IsNullOrEmpty(name))
                {
                    var objBindingsPage = objPage.GetOptionalProperty("bindings");

                    if (objBindingsPage.ValueKind != JsonValueKind.Array)
                        return;

                    // For page "Main" this gives "<_subscriberId>|Main". Every binding of the page
                    // shares this key, and the page is later released by it.
                    var subscriberBase = $"{_subscriberId}|{name}";

                    var subscribesNonPoll = new List<SubscribeInfo>();
                    var subscribesPoll = new List<SubscribeInfo>();

                    foreach (var objBinding in objBindingsPage.EnumerateArray())
                    {
                        var asset = objBinding.GetOptionalPropertyString("asset");
                        // A binding missing any of asset, path or format is dropped without a log
                        // entry.
                        if (string.IsNullOrEmpty(asset))
                            continue;

                        var path = objBinding.GetOptionalPropertyString("path");
                        if (string.IsNullOrEmpty(path))
                            continue;

                        var format = objBinding.GetOptionalPropertyString("format");
                        if (string.IsNullOrEmpty(format))
                            continue;

                        // A missing or false "poll" puts the binding in the non-poll list.
                        if (objBinding.GetOptionalPropertyBool("poll") == true)
                            subscribesPoll.Add(new SubscribeInfo(subscriberBase, asset, path, format, null, null));
                        else
                            subscribesNonPoll.Add(new SubscribeInfo(subscriberBase, asset, path, format, null, null));
                    }

                    // A page whose bindings were all dropped still gets empty lists.
                    // SubscribeNotify skips those through its Count checks.
                    _subscribesNonPoll[name] = subscribesNonPoll;
                    _subscribesPoll[name] = subscribesPoll;

                    _logger.Debug()?.Invoke($"name = {name} parameters = {subscribesNonPoll.Count} polls = {subscribesPoll.Count}");
                }
            }
        }

        /// <summary>
        /// Raised by the storage outside _syncLock for every parameter change. Only a change at the
        /// active-page path, matched ordinally, leads on to a subscribe.
        /// </summary>
        private void StorageParameterChanged(string path, string format)
        {
            _logger.Debug()?.Invoke($"_subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} path = {path} format = {format}");

            if (!string.Equals(_activePagePath, path, StringComparison.Ordinal))
                return;

            // Passing true arms the delayed release of the page that was active before.
            SubscribeNotify(true);
        }

        /// <summary>
        /// Reads the page name from storage and subscribes that page's bindings if it differs from
        /// _activePage. When unsubscribe is true, it then arms the release pass.
        /// </summary>
        private void SubscribeNotify(bool unsubscribe)
        {
            _logger.Debug()?.Invoke($"_subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} unsubscribe = {unsubscribe} _versionUnsubscribe = {_unsubscribeVersion}");

            Interlocked.Increment(ref _unsubscribeVersion);
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"Lock >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} unsubscribe = {unsubscribe} _versionUnsubscribe = {_unsubscribeVersion}");

                if (_storage == null)
                    return;

                // A nonzero result means the read failed. The current page and its subscriptions
                // then stay as they are.
                if (_storage.GetParameter(_activePagePath, "string", out var value) != 0)
                    return;

                // A value that is not a JSON string counts as no page and changes nothing.
                var activePage = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                if (activePage == null)
                    return;

                // A same-page change does nothing, and no timer is armed.
                if (string.Equals(_activePage, activePage, StringComparison.Ordinal))
                    return;

                // _activePage is set before subscribing because the release pass keeps only the
                // page held here.
                _activePage = activePage;

                _logger.Debug()?.Invoke($"Subscribe Start >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} unsubscribe = {unsubscribe} _versionUnsubscribe = {_unsubscribeVersion}");

                // A page name with no bindings entry still becomes _activePage. Nothing is
                // subscribed, but the release pass is still armed for the other pages.
                if (_subscribesNonPoll.TryGetValue(activePage, out var subscribesNonPoll))
                {
                    if (subscribesNonPoll.Count > 0)
                    {
                        _subscribeParametersNotify?.SubscribeParametersNonPoll(subscribesNonPoll);
                    }
                }

                if (_subscribesPoll.TryGetValue(activePage, out var subscribesPoll))
                {
                    if (subscribesPoll.Count > 0)
                    {
                        _subscribeParametersNotify?.SubscribeParametersPoll(subscribesPoll);
                    }
                }

                _logger.Debug()?.Invoke($"Subscribe Finish >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} unsubscribe = {unsubscribe} _versionUnsubscribe = {_unsubscribeVersion}");

                // Change restarts the countdown. Switching A to B at 0s and B to C at 2s gives one
                // pass at 5s, which releases A and B and keeps C.
                if (unsubscribe)
                    _unsubscribeTimer.Change(TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread.
        /// </summary>
        private void UnsubscribeNotify(object? state)
        {
            _logger.Debug()?.Invoke($"_subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion}");

            // The counter is read when the pass starts, before the lock. An increment made after
            // this read by a waiting SubscribeNotify or UninitializeData cancels the pass.
            var versionUnsubscribe = Interlocked.Read(ref _unsubscribeVersion);

            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"Lock >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion}");

                if (versionUnsubscribe != Interlocked.Read(ref _unsubscribeVersion))
                    return;

                // Release every bound page except the active one, by its subscriber key
                // "<_subscriberId>|<page>". That is the same form LoadBindings gives each
                // SubscribeInfo. The pages the last pass was refused for are taken again too.
                UnsubscribeNotify(_subscribesNonPoll.Keys.Select(elem => $"{_subscriberId}|{elem}").Union(_refusedSubscribers).Where(elem => string.Equals($"{_subscriberId}|{_activePage}", elem, StringComparison.Ordinal) == false).ToList());
            }
        }

        /// <summary>
        /// Releases each given subscriber key from both caches, one after the other. It records
        /// refusals and rearms the timer while any refusal remains.
        /// </summary>
        private void UnsubscribeNotify(List<string> subscribers)
        {
            _logger.Debug()?.Invoke($"Start >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion} subscribers = {subscribers.Count} : {string.Join(", ", subscribers)}");

            var recheck = false;
            var refused = new List<string>();
            foreach (var subscriber in subscribers)
            {
                _logger.Debug()?.Invoke($"Subscriber >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion} cache = {_subscriptionCache?.EntityCount} : {_subscriptionCache?.RelationCount} cache poll = {_subscriptionCachePoll?.EntityCount} : {_subscriptionCachePoll?.RelationCount} subscriber = {subscriber}");

                // Null when the cache is missing. Neither branch runs then, so the key is neither
                // removed nor retried.
                var canRelease = _subscriptionCache?.CanReleasePage(subscriber, _subscriberId);
                if (canRelease == true)
                {
                    _logger.Debug()?.Invoke($"Subscriber (non poll) >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion} cache = {_subscriptionCache?.EntityCount} : {_subscriptionCache?.RelationCount} cache poll = {_subscriptionCachePoll?.EntityCount} : {_subscriptionCachePoll?.RelationCount} subscriber = {subscriber}");
                    _subscribeParametersNotify?.RemoveSubscriberNonPoll(subscriber);
                }
                else if (canRelease == false)
                {
                    recheck = true;
                    // A key refused by both caches is added twice. The Union in the next pass
                    // removes the duplicate.
                    refused.Add(subscriber);
                }

                canRelease = _subscriptionCachePoll?.CanReleasePage(subscriber, _subscriberId);
                if (canRelease == true)
                {
                    _logger.Debug()?.Invoke($"Subscriber (poll) >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion} cache = {_subscriptionCache?.EntityCount} : {_subscriptionCache?.RelationCount} cache poll = {_subscriptionCachePoll?.EntityCount} : {_subscriptionCachePoll?.RelationCount} subscriber = {subscriber}");
                    _subscribeParametersNotify?.RemoveSubscriberPoll(subscriber);
                }
                else if (canRelease == false)
                {
                    recheck = true;
                    refused.Add(subscriber);
                }
            }
            // The list is replaced, not merged. A key released now, or one no longer passed in,
            // drops out of later retries.
            _refusedSubscribers = refused;

            if (recheck)
            {
                _logger.Debug()?.Invoke($"Recheck later >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion} cache = {_subscriptionCache?.EntityCount} : {_subscriptionCache?.RelationCount} cache poll = {_subscriptionCachePoll?.EntityCount} : {_subscriptionCachePoll?.RelationCount}");
                // Retries every three seconds until no cache refuses, or until a version change
                // cancels the pass.
                _unsubscribeTimer.Change(TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
            }

            _logger.Debug()?.Invoke($"Finish >> _subscriberId = {_subscriberId} _activePagePath = {_activePagePath} _activePage = {_activePage} _versionUnsubscribe = {_unsubscribeVersion} cache = {_subscriptionCache?.EntityCount} : {_subscriptionCache?.RelationCount} cache poll = {_subscriptionCachePoll?.EntityCount} : {_subscriptionCachePoll?.RelationCount}");
        }
    }

    /// <summary>
    /// One binding. Subscriber is the "&lt;_subscriberId&gt;|&lt;page&gt;" key. LoadBindings passes
    /// null for both callbacks.
    /// </summary>
    public record SubscribeInfo(string Subscriber, string Asset, string Path, string Format, Action<JsonElement>? PublishNotify, Action<string, JsonElement>? AttributeNotify)
    {
        /// <summary>
        /// Gives, for example, "&lt;id&gt;|Main|asset|path|format", joining the four fields with
        /// '|'.
        /// </summary>
        public override string ToString() => $"{Subscriber}|{Asset}|{Path}|{Format}";
    }

    public record UnsubscribeInfo(string Subscriber, string Asset, string Path, string Format)
    {
        /// <summary>
        /// For equal fields this gives the same '|'-joined text as SubscribeInfo.ToString.
        /// </summary>
        public override string ToString() => $"{Subscriber}|{Asset}|{Path}|{Format}";
    }
}
