/*
 * Debounces saves of the recovery project. Queue changes and EditSummary changes on watched items
 * restart a two-second background timer, and its tick stops the timer and calls the save delegate.
 * WatchItems keeps the dictionary of subscribed items in step with the collection. The optional
 * change callback runs on each counted change, before the save is rescheduled. After Dispose,
 * changes and schedule requests do nothing.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Threading;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Saves the crash-recovery project a moment after the queue or an item's edits change.
/// While <see cref="Suspended"/> is set, changes and schedule requests are ignored.
/// </summary>
public sealed class RecoveryAutosaveController : IDisposable
{
    private static readonly TimeSpan Delay = TimeSpan.FromSeconds(2);
    private readonly ObservableCollection<MediaItem> _items;
    private readonly Action _save;
    private readonly Action? _onProjectChanged;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Maps each subscribed item to the language code last seen for it, so no item is subscribed
    /// twice and a language switch can be told apart from an edit.
    /// </summary>
    private readonly Dictionary<MediaItem, string> _watched = new();
    private bool _disposed;

    public RecoveryAutosaveController(ObservableCollection<MediaItem> items, Action save, Dispatcher dispatcher, Action? onProjectChanged = null)
    {
        _items = items;
        _save = save;
        _onProjectChanged = onProjectChanged;
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = Delay };
        _timer.Tick += Timer_Tick;
        _items.CollectionChanged += Items_CollectionChanged;
        WatchItems();
    }

    public bool Suspended { get; set; }

    public void Schedule()
    {
        if (Suspended || _disposed) return;
        // Restarting the interval means a burst of changes yields one save, two seconds after the
        // last of them.
        _timer.Stop();
        _timer.Start();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= Timer_Tick;
        _items.CollectionChanged -= Items_CollectionChanged;
        foreach (var item in _watched.Keys) item.PropertyChanged -= Item_PropertyChanged;
        _watched.Clear();
    }

    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        WatchItems();
        ProjectChanged();
    }

    // Only edits change the project; progress, status, thumbnails and results are transient,
    // and an edit summary that is only re-read in a new language is no edit.
    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MediaItem.EditSummary) || sender is not MediaItem item) return;
        var language = LocalizationService.Current.LanguageCode;
        // The first EditSummary change after a language switch only records the new code; later
        // changes in that language count as edits.
        if (_watched.TryGetValue(item, out var seen) && seen != language)
        {
            _watched[item] = language;
            return;
        }
        ProjectChanged();
    }

    private void ProjectChanged()
    {
        if (Suspended || _disposed) return;
        _onProjectChanged?.Invoke();
        Schedule();
    }

    private void WatchItems()
    {
        // ToList copies the stale items first, since the dictionary cannot change while it is
        // being enumerated.
        foreach (var item in _watched.Keys.Where(item => !_items.Contains(item)).ToList())
        {
            item.PropertyChanged -= Item_PropertyChanged;
            _watched.Remove(item);
        }
        foreach (var item in _items)
            if (_watched.TryAdd(item, LocalizationService.Current.LanguageCode)) item.PropertyChanged += Item_PropertyChanged;
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each schedule produce one save, not one save per interval.
        _timer.Stop();
        _save();
    }
}
