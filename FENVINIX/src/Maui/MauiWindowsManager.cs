/*
 * Keeps a registry from view names to MAUI Window objects, opens, activates and closes those
 * windows through Application.Current, and reports their lifecycle back by view name.
 * CreateWindowCore must be set first. Create posts window construction to the main thread, and
 * CreateNoOpen registers the new window and hooks its events. Every hooked event passes through
 * OnLifecycleEvent, which finds the view name again, raises the matching events and removes the
 * entry on Destroying. The dictionary is shared between caller threads and the main thread under
 * _syncLock, and every event handler runs while that lock is held.
 */
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVINIX.Maui
{
    /// <summary>
    /// Manages the lifecycle and display of application windows, providing centralized creation, activation,
    /// and closure of windows across platforms.
    /// </summary>
    /// <remarks>MauiWindowsManager implements the IWindowsManager interface and is typically used to handle
    /// window management scenarios in .NET MAUI applications. It abstracts platform-specific window creation and
    /// lifecycle events, enabling consistent window management logic in shared code. All window operations are executed
    /// on the main thread, ensuring UI safety. This class is useful for applications that require dynamic
    /// multi-window support or custom window orchestration.</remarks>
    public class MauiWindowsManager : IWindowsManager
    {
        /// <summary>
        /// Lifecycle names passed as the second argument of WindowLifecycle; OnLifecycleEvent
        /// compares against them with string equality.
        /// </summary>
        public static readonly string LifecycleCreated = "Created";
        public static readonly string LifecycleActivated = "Activated";
        public static readonly string LifecycleDeactivated = "Deactivated";
        public static readonly string LifecycleStopped = "Stopped";
        public static readonly string LifecycleResumed = "Resumed";
        public static readonly string LifecycleDestroying = "Destroying";
        public static readonly string LifecycleBackgrounding = "Backgrounding";
        private readonly ILogger _logger;
        private readonly object _syncLock = new object();
        /// <summary>
        /// Holds one window per view name. CreateNoOpen adds the entries, and they are removed only
        /// when the window raises Destroying.
        /// </summary>
        private readonly Dictionary<string, Window> _windows = new Dictionary<string, Window>();

        public MauiWindowsManager(ILogger logger)
        {
            _logger = logger;
            _logger.Debug()?.Invoke("");
        }

        /// <summary>
        /// Delegates to the logger constructor; a null factory passes a null logger on.
        /// </summary>
        public MauiWindowsManager(ILoggerFactory loggerFactory)
                : this(loggerFactory?.CreateLogger<MauiWindowsManager>())
        {
            _logger.Debug()?.Invoke("");
        }

        /// <summary>
        /// Builds the Window for a view name. CreateNoOpen throws when this is unset or returns
        /// null, and Create reaches that throw on the main thread.
        /// </summary>
        public Func<string, Window> CreateWindowCore { get; set; }

        /// <summary>
        /// WindowLifecycle fires for every hooked event. The single-argument events cover only
        /// Created, Activated, Deactivated and Destroying, which is reported as Closed.
        /// </summary>
        public event Action<string, string> WindowLifecycle;
        public event Action<string> Created;
        public event Action<string> Closed;
        public event Action<string> Activated;
        public event Action<string> Deactivated;

        public int Count
        {
            get { return _windows.Count; }
        }

        /// <summary>
        /// Returns a copy of the registered view names taken under the lock, so later registrations
        /// or removals do not change an array already handed out.
        /// </summary>
        public string[] Current
        {
            get
            {
                lock (_syncLock)
                {
                    _logger.Debug()?.Invoke($"windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                    return _windows.Keys.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds, registers and hooks a window but does not open it; Create opens it with
        /// OpenWindow. Dictionary.Add throws for a view name that is already registered, and the
        /// new window is then left without event handlers.
        /// </summary>
        public Window CreateNoOpen(string view)
        {
            _logger.Debug()?.Invoke($"view = {view} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
            Window createdWindow = CreateWindowCore?.Invoke(view) ?? throw new Exception("Failed to create window, view = " + view);
            lock (_syncLock)
            {
                _windows.Add(view, createdWindow);
            }
            // Subscribing runs outside the lock; the handlers take the lock only when an event
            // actually fires.
            Subscribe(createdWindow);
            return createdWindow;
        }

        public void Create(string view)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"view = {view} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                // Window creation, registration and opening run later on the main thread, which
                // takes the lock again for them. A view name that already has a live window is
                // silently ignored, as Close and Activate ignore an unknown one.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The lock is re-entrant on the same thread, so CreateNoOpen taking it again
                    // inside this block does not block.
                    lock (_syncLock)
                    {
                        if (_windows.ContainsKey(view))
                        {
                            return;
                        }
                        Microsoft.Maui.Controls.Application.Current.OpenWindow(CreateNoOpen(view));
                    }
                });
            }
        }

        /// <summary>
        /// An unknown view is ignored. The entry stays registered until the window raises
        /// Destroying, so Current keeps listing the view until then.
        /// </summary>
        public void Close(string view)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"view = {view} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                if (!_windows.TryGetValue(view, out var window))
                {
                    return;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Microsoft.Maui.Controls.Application.Current.CloseWindow(window);
                });
            }
        }

        /// <summary>
        /// Uses the same lookup as Close: an unknown view is ignored and activation is posted to
        /// the main thread.
        /// </summary>
        public void Activate(string view)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"view = {view} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                if (!_windows.TryGetValue(view, out var window))
                {
                    return;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Microsoft.Maui.Controls.Application.Current.ActivateWindow(window);
                });
            }
        }

        /// <summary>
        /// Hooks seven Window events, and each one logs and forwards to OnLifecycleEvent with its
        /// lifecycle name. Each lambda captures window, so the handler knows which window fired.
        /// </summary>
        private void Subscribe(Window window)
        {
            _logger.Debug()?.Invoke($"window = {window.Id} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
            window.Created += (sender, args) =>
            {
                _logger.Debug()?.Invoke($"window created = {window.Id} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                OnLifecycleEvent(window, LifecycleCreated);
            };
            window.Activated += (sender, args) =>
            {
                _logger.Debug()?.Invoke($"window activated = {window.Id} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                OnLifecycleEvent(window, LifecycleActivated);
            };
            window.Deactivated += (sender, args) =>
            {
                _logger.Debug()?.Invoke($"window deactivated = {window.Id} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                OnLifecycleEvent(window, LifecycleDeactivated);
            };
            window.Stopped += (sender, args) =>
            {
                _logger.Debug()?.Invoke($"window stopped = {window.Id} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                OnLifecycleEvent(window, LifecycleStopped);
            };
            window.Resumed += (sender, args) =>
            {
                _logger.Debug()?.Invoke($"window resumed = {window.Id} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                OnLifecycleEvent(window, LifecycleResumed);
            };
            window.Destroying += (sender, args) =>
            {
                _logger.Debug()?.Invoke($"window destroying = {window.Id} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                OnLifecycleEvent(window, LifecycleDestroying);
            };
            window.Backgrounding += (sender, args) =>
            {
                _logger.Debug()?.Invoke($"window backgrounding = {window.Id} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
                OnLifecycleEvent(window, LifecycleBackgrounding);
            };
        }

        private void OnLifecycleEvent(Window window, string lifecycle)
        {
            _logger.Debug()?.Invoke($"window = {window.Id} event = {lifecycle} windows = {Microsoft.Maui.Controls.Application.Current.Windows.Count} : {_windows.Count}");
            lock (_syncLock)
            {
                // Looks the view up by reference because the dictionary is keyed by name. First
                // throws if the window is no longer registered.
                var view = _windows.First(elem => ReferenceEquals(elem.Value, window)).Key;
                WindowLifecycle?.Invoke(view, lifecycle);
                // Stopped, Resumed and Backgrounding reach only WindowLifecycle and raise none of
                // the specific events.
                if (LifecycleCreated == lifecycle)
                {
                    Created?.Invoke(view);
                }
                else if (LifecycleActivated == lifecycle)
                {
                    Activated?.Invoke(view);
                }
                else if (LifecycleDeactivated == lifecycle)
                {
                    Deactivated?.Invoke(view);
                }
                else if (LifecycleDestroying == lifecycle)
                {
                    // The entry is removed before Closed is raised, so Closed handlers already see
                    // the view gone from Current and Count. A later Create for the same name can
                    // then build a fresh window.
                    _windows.Remove(view);
                    Closed?.Invoke(view);
                }
            }
        }
    }
}
