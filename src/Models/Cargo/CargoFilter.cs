/*
 * Holds the cargo list's filter state and decides with Match whether a SpecialCargo passes it. The
 * state covers loaded and unloaded toggles, a free-text search over the cargo's Items text, and
 * five multi-select lists for loading port, destination port, reference, stackable and deck
 * option. It also holds six NumericFilter range filters for size, weight, area and volume. Each
 * settable property raises change notifications through SetProperty, and changes inside the six
 * numeric children are forwarded as one notification of this object. In each selection list, "All"
 * means no restriction; Reset restores the same defaults the field initializers set.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace LanriLor.Models.Cargo
{
    public class CargoFilter : ModelBase
    {
        private string _searchText;
        private bool _showLoaded = true;
        private bool _showUnloaded = true;
        /// <summary>
        /// Each selection list starts as ["All"], so a new filter accepts every value of that field
        /// until a caller narrows it.
        /// </summary>
        private List<string> _selectedPols = ["All"];
        private List<string> _selectedPods = ["All"];
        private List<string> _selectedPortRef = ["All"];
        private List<string> _selectedStackable = ["All"];
        private List<string> _selectedDeckOption = ["All"];
        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }
        public bool ShowLoaded
        {
            get => _showLoaded;
            set => SetProperty(ref _showLoaded, value);
        }
        public bool ShowUnloaded
        {
            get => _showUnloaded;
            set => SetProperty(ref _showUnloaded, value);
        }
        public List<string> SelectedPols
        {
            get => _selectedPols;
            set => SetProperty(ref _selectedPols, value);
        }
        public List<string> SelectedPods
        {
            get => _selectedPods;
            set => SetProperty(ref _selectedPods, value);
        }

        public List<string> SelectedPortRef
        {
            get => _selectedPortRef;
            set => SetProperty(ref _selectedPortRef, value);
        }
        public List<string> SelectedStackable
        {
            get => _selectedStackable;
            set => SetProperty(ref _selectedStackable, value);
        }

        public List<string> SelectedDeckOption
        {
            get => _selectedDeckOption;
            set => SetProperty(ref _selectedDeckOption, value);
        }

        public NumericFilter Length { get; }
        public NumericFilter Width { get; }
        public NumericFilter Height { get; }
        public NumericFilter Weight { get; }
        public NumericFilter Area { get; }
        public NumericFilter Volume { get; }

        /// <summary>
        /// The numeric filters are get-only and created once here, so these subscriptions hold for
        /// the filter's whole lifetime and never need to be moved to a new child.
        /// </summary>
        public CargoFilter()
        {
            Length = new NumericFilter();
            Width = new NumericFilter();
            Height = new NumericFilter();
            Weight = new NumericFilter();
            Area = new NumericFilter();
            Volume = new NumericFilter();

            // 🔥 监听子对象变化
            Length.PropertyChanged += OnChildFilterChanged;
            Width.PropertyChanged += OnChildFilterChanged;
            Height.PropertyChanged += OnChildFilterChanged;
            Weight.PropertyChanged += OnChildFilterChanged;
            Area.PropertyChanged += OnChildFilterChanged;
            Volume.PropertyChanged += OnChildFilterChanged;
        }

        /// <summary>
        /// Neither the sender nor the changed property name is passed on; listeners get a single
        /// notification whose property name is the literal comma-joined string below, whichever
        /// numeric filter changed.
        /// </summary>
        private void OnChildFilterChanged(object sender, PropertyChangedEventArgs e)
        {
            // 使用单一向下传播通知：通过字符串拼接通知多个属性。
            OnPropertyChanged("L,W,H,W,Area,Volume");
        }

        /// <summary>
        /// Copies the sequence into a new list, so the property always gets a new reference and
        /// later edits to the caller's collection do not reach the filter; a null argument makes
        /// the List constructor throw.
        /// </summary>
        public void SetSelectedPols(IEnumerable<string> selectedPols)
        {
            SelectedPols = new List<string>(selectedPols);
        }

        public void SetSelectedPods(IEnumerable<string> selectedPods)
        {
            SelectedPods = new List<string>(selectedPods);
        }

        public void SetSelectedPortRef(IEnumerable<string> selectedPortRef)
        {
            SelectedPortRef = new List<string>(selectedPortRef);
        }

        public void SetSelectedStackable(IEnumerable<string> selectedStackable)
        {
            SelectedStackable = new List<string>(selectedStackable);
        }

        public void SetSelectedDeckOption(IEnumerable<string> selectedDeckOption)
        {
            SelectedDeckOption = new List<string>(selectedDeckOption);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns false at the first one that fails: loaded
        /// state, search text, the five selection lists, then the six numeric ranges. Passing
        /// ignoreLoadedFilter skips only the two loaded toggles.
        /// </summary>
        public bool Match(SpecialCargo cargo, bool ignoreLoadedFilter = false)
        {
            if (!ignoreLoadedFilter)
            {
                if (cargo.Loaded && !ShowLoaded) return false;
                if (!cargo.Loaded && !ShowUnloaded) return false;
            }

            // The search is a case-insensitive substring test made by lowering both sides; e.g.
            // SearchText "Crane" matches Items "Mobile crane". A cargo with null Items passes,
            // because the null-conditional result compared with false is not true.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var lower = SearchText.ToLower();
                if (cargo.Items?.ToLower().Contains(lower) == false) return false;
            }

            // Each list follows the same rule: a null or empty list rejects every cargo, and "All"
            // anywhere in the list accepts any value. Otherwise the cargo's value must be
            // non-blank and appear exactly in the list with the same case; e.g. ["Rotterdam"]
            // rejects a cargo with no PortOfLoading.
            if (SelectedPols == null || SelectedPols.Count == 0) return false; // 没有选任何 POL，视为不匹配
            if (!SelectedPols.Contains("All"))
            {
                var pol = cargo.PortOfLoading?.Name;
                if (string.IsNullOrWhiteSpace(pol) || !SelectedPols.Contains(pol)) return false;
            }

            if (SelectedPods == null || SelectedPods.Count == 0) return false; // 没有选任何 POD，视为不匹配
            if (!SelectedPods.Contains("All"))
            {
                var pod = cargo.PortOfDestination?.Name;
                if (string.IsNullOrWhiteSpace(pod) || !SelectedPods.Contains(pod)) return false;
            }

            if (SelectedPortRef == null || SelectedPortRef.Count == 0) return false; // 没有选任何 PortRef，视为不匹配
            if (!SelectedPortRef.Contains("All"))
            {
                if (string.IsNullOrWhiteSpace(cargo.Reference) || !SelectedPortRef.Contains(cargo.Reference)) return false;
            }

            if (SelectedStackable == null || SelectedStackable.Count == 0) return false; // 没有选任何 Stackable，视为不匹配
            if (!SelectedStackable.Contains("All"))
            {
                if (string.IsNullOrWhiteSpace(cargo.Stackable) || !SelectedStackable.Contains(cargo.Stackable)) return false;
            }

            if (SelectedDeckOption == null || SelectedDeckOption.Count == 0) return false; // 没有选任何 DeckOption，视为不匹配
            if (!SelectedDeckOption.Contains("All"))
            {
                if (string.IsNullOrWhiteSpace(cargo.DeckOption) || !SelectedDeckOption.Contains(cargo.DeckOption)) return false;
            }

            // Each dimension is delegated to its own NumericFilter, and a cargo must pass all six.
            if (!Length.Match(cargo.Length)) return false;
            if (!Width.Match(cargo.Width)) return false;
            if (!Height.Match(cargo.Height)) return false;
            if (!Weight.Match(cargo.Weight)) return false;
            if (!Area.Match(cargo.Area)) return false;
            if (!Volume.Match(cargo.Volume)) return false;

            return true;
        }
        /// <summary>
        /// Assigns fresh lists instead of clearing the current ones, so every selection property
        /// gets a new reference through its setter.
        /// </summary>
        public void Reset()
        {
            SearchText = null;
            ShowLoaded = true;
            ShowUnloaded = true;
            SelectedPols = ["All"];
            SelectedPods = ["All"];
            SelectedPortRef = ["All"];
            SelectedStackable = ["All"];
            SelectedDeckOption = ["All"];
            Length.Reset();
            Width.Reset();
            Height.Reset();
            Weight.Reset();
            Area.Reset();
            Volume.Reset();
        }
    }
}
