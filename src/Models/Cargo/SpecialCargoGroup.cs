/*
 * Groups special cargos and exposes counts plus the first cargo's values as the group's own
 * properties for binding. It watches both the collection and each cargo's PropertyChanged,
 * re-raising the matching group properties when cargos are added, removed or changed. Replacing
 * the collection moves the handlers to the new one, and Dispose removes them.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Rhino.Geometry;

namespace LanriLor.Models.Cargo;

public class SpecialCargoGroup : ModelBase, IDisposable
{
    /// <summary>
    /// Kept non-null by the constructor, the Cargos setter and Dispose, so Head can call
    /// FirstOrDefault on it without a null check.
    /// </summary>
    private ObservableCollection<SpecialCargo> _cargos = new();

    // The starting collection is watched too, so cargo added to it raise the group's events.
    public SpecialCargoGroup() => AttachCargoHandlers(_cargos);

    private string _blockName;
    public string BlockName
    {
        get => _blockName;
        set => SetProperty(ref _blockName, value);
    }

    public ObservableCollection<SpecialCargo> Cargos
    {
        get => _cargos;
        set
        {
            // Assigning the same instance returns early, so handlers are not detached and attached
            // again.
            if (_cargos == value)
            {
                return;
            }

            // Detaching from the old collection before attaching to the new one stops the old
            // collection from still raising this group's events; a null value becomes an empty
            // collection.
            DetachCargoHandlers(_cargos);
            _cargos = value ?? new ObservableCollection<SpecialCargo>();
            AttachCargoHandlers(_cargos);

            // Raised as a block because a new collection can change every count and every
            // head-derived value at once.
            OnPropertyChanged(nameof(Number));
            OnPropertyChanged(nameof(LoadedNumber));
            OnPropertyChanged(nameof(UnloadedNumber));
            OnPropertyChanged(nameof(Head));
            OnPropertyChanged(nameof(Items));
            OnPropertyChanged(nameof(Length));
            OnPropertyChanged(nameof(Width));
            OnPropertyChanged(nameof(Height));
            OnPropertyChanged(nameof(Weight));
            OnPropertyChanged(nameof(Area));
            OnPropertyChanged(nameof(Volume));
            OnPropertyChanged(nameof(LocalCog));
            OnPropertyChanged(nameof(PortOfLoadingName));
            OnPropertyChanged(nameof(PortOfDestinationName));
            OnPropertyChanged(nameof(Reference));
            OnPropertyChanged(nameof(Stackable));
            OnPropertyChanged(nameof(DeckOption));
        }
    }

    /// <summary>
    /// Counts are taken from the list each time they are read; with three cargos of which one is
    /// loaded, LoadedNumber is 1 and UnloadedNumber is 2.
    /// </summary>
    public int Number => Cargos?.Count ?? 0;
    public int LoadedNumber => Cargos?.Count(c => c.Loaded) ?? 0;
    public int UnloadedNumber => Number - LoadedNumber;

    /// <summary>
    /// Every value below is read from this first cargo, so an empty group gives null text, zero
    /// sizes and Point3d.Unset for LocalCog.
    /// </summary>
    public SpecialCargo Head => Cargos.FirstOrDefault();
    public string Items => Head?.Items;
    public double Length => Head?.Length ?? 0;
    public double Width => Head?.Width ?? 0;
    public double Height => Head?.Height ?? 0;
    public double Weight => Head?.Weight ?? 0;
    public double Area => Head?.Area ?? 0;
    public double Volume => Head?.Volume ?? 0;
    public Point3d LocalCog => Head?.LocalCog ?? Point3d.Unset;
    public string PortOfLoadingName => Head?.PortOfLoading?.Name;
    public string PortOfDestinationName => Head?.PortOfDestination?.Name;
    public string Reference => Head?.Reference;
    public string Stackable => Head?.Stackable;
    public string DeckOption => Head?.DeckOption;

    /// <summary>
    /// Subscribes to the collection and to every cargo already in it; null is ignored.
    /// </summary>
    private void AttachCargoHandlers(ObservableCollection<SpecialCargo> cargos)
    {
        if (cargos == null)
        {
            return;
        }

        cargos.CollectionChanged += OnCargosCollectionChanged;
        foreach (var cargo in cargos)
        {
            cargo.PropertyChanged += OnCargoPropertyChanged;
        }
    }

    /// <summary>
    /// Reverse of AttachCargoHandlers, used before a collection is replaced and in Dispose.
    /// </summary>
    private void DetachCargoHandlers(ObservableCollection<SpecialCargo> cargos)
    {
        if (cargos == null)
        {
            return;
        }

        cargos.CollectionChanged -= OnCargosCollectionChanged;
        foreach (var cargo in cargos)
        {
            cargo.PropertyChanged -= OnCargoPropertyChanged;
        }
    }

    /// <summary>
    /// Moves item handlers off removed cargos and onto added ones, then raises every derived
    /// property, since any change to the list can alter the counts or which cargo comes first.
    /// </summary>
    private void OnCargosCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (SpecialCargo oldCargo in e.OldItems)
            {
                oldCargo.PropertyChanged -= OnCargoPropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (SpecialCargo newCargo in e.NewItems)
            {
                newCargo.PropertyChanged += OnCargoPropertyChanged;
            }
        }

        OnPropertyChanged(nameof(Number));
        OnPropertyChanged(nameof(LoadedNumber));
        OnPropertyChanged(nameof(UnloadedNumber));
        OnPropertyChanged(nameof(Head));
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(Length));
        OnPropertyChanged(nameof(Width));
        OnPropertyChanged(nameof(Height));
        OnPropertyChanged(nameof(Weight));
        OnPropertyChanged(nameof(Area));
        OnPropertyChanged(nameof(Volume));
        OnPropertyChanged(nameof(LocalCog));
        OnPropertyChanged(nameof(PortOfLoadingName));
        OnPropertyChanged(nameof(PortOfDestinationName));
        OnPropertyChanged(nameof(Reference));
        OnPropertyChanged(nameof(Stackable));
        OnPropertyChanged(nameof(DeckOption));
    }

    /// <summary>
    /// A Loaded change touches only the counts. Any other change matters only when it comes from
    /// the head, whose values the group mirrors under the same names and its ports by name.
    /// </summary>
    private void OnCargoPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Mass.Loaded))
        {
            OnPropertyChanged(nameof(LoadedNumber));
            OnPropertyChanged(nameof(UnloadedNumber));
            return;
        }

        if (ReferenceEquals(sender, Head))
        {
            OnPropertyChanged(e.PropertyName switch
            {
                nameof(SpecialCargo.PortOfLoading) => nameof(PortOfLoadingName),
                nameof(SpecialCargo.PortOfDestination) => nameof(PortOfDestinationName),
                _ => e.PropertyName
            });
        }
    }

    /// <summary>
    /// Unhooks all handlers and leaves an empty collection in place, keeping Cargos non-null.
    /// </summary>
    public void Dispose()
    {
        DetachCargoHandlers(_cargos);
        _cargos = new ObservableCollection<SpecialCargo>();
    }
}
