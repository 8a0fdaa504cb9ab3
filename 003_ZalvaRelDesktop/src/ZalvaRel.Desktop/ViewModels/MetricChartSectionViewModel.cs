/*
 * Groups a titled set of chart view models for binding and exposes a localized title and whether
 * any chart is visible. The constructor subscribes to the collection, to each initial chart and to
 * the shared localization service. The handlers keep per-chart subscriptions in step with adds and
 * removals, and raise PropertyChanged for HasVisibleCharts and DisplayTitle so bound views
 * refresh.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using JsonContexts;

namespace ZalvaRel.Desktop;

public sealed class MetricChartSectionViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Resolved once from the title; when the language changes, only the text in DisplayTitle is
    /// looked up again.
    /// </summary>
    private readonly int? _titleResourceId;
    private readonly string _title;
    private readonly ObservableCollection<MetricChartViewModel> _charts;

    public MetricChartSectionViewModel(string title, IEnumerable<MetricChartViewModel> charts)
    {
        _title = title;
        _titleResourceId = ResourceResolver.ResolveResourceId(title, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1486438576));
        _charts = new ObservableCollection<MetricChartViewModel>(charts);
        _charts.CollectionChanged += OnChartsCollectionChanged;
        // Charts supplied to the constructor never raise CollectionChanged, so they are hooked
        // here. Without this, their IsVisible changes would not update HasVisibleCharts.
        foreach (var chart in _charts)
        {
            chart.PropertyChanged += OnChartPropertyChanged;
        }
        Localizer.Service.PropertyChanged += OnLocalizationServicePropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title => _title;

    public string DisplayTitle => ResourceResolver.ResolveText(_titleResourceId, Title);

    public ObservableCollection<MetricChartViewModel> Charts => _charts;

    /// <summary>
    /// Computed on each read, so views only see a new value when the handlers below raise this
    /// name.
    /// </summary>
    public bool HasVisibleCharts => Charts.Any(chart => chart.IsVisible);

    private void OnChartsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            // Removed charts are unhooked so they stop raising notifications through this section.
            foreach (MetricChartViewModel chart in e.OldItems)
            {
                chart.PropertyChanged -= OnChartPropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (MetricChartViewModel chart in e.NewItems)
            {
                chart.PropertyChanged += OnChartPropertyChanged;
            }
        }

        // Raised on every collection change, because adding or removing a chart can change the
        // result without any IsVisible change.
        OnPropertyChanged(nameof(HasVisibleCharts));
    }

    private void OnChartPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MetricChartViewModel.IsVisible))
        {
            OnPropertyChanged(nameof(HasVisibleCharts));
        }
    }

    private void OnLocalizationServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the localizer property whose name equals this resource string refreshes
        // DisplayTitle; other localizer changes are ignored.
        if (e.PropertyName == ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1609364645))
        {
            OnPropertyChanged(nameof(DisplayTitle));
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
