/*
 * Holds one numbered lashing row's four numeric inputs and two direction codes, and funnels
 * changes to any of them into the single Changed event. The constructor subscribes to each input's
 * PropertyChanged. Direction codes raise Changed only when SetProperty reports a new value.
 */
using LanriLor.Models;
using System;

namespace LanriLor.UI.ViewModels
{
    public sealed class LashingInputRowViewModel : ModelBase
    {
        /// <summary>
        /// Both codes start at 1, and the setters accept any int without a range check.
        /// </summary>
        private int _transverseDirectionCode = 1;
        private int _longitudinalDirectionCode = 1;

        public LashingInputRowViewModel(int number)
        {
            Number = number;
            MaxSecuringLoad = new NumericInput();
            VerticalAngle = new NumericInput();
            HorizontalAngle = new NumericInput();
            HorizontalDistance = new NumericInput();

            MaxSecuringLoad.PropertyChanged += OnNumericInputChanged;
            VerticalAngle.PropertyChanged += OnNumericInputChanged;
            HorizontalAngle.PropertyChanged += OnNumericInputChanged;
            HorizontalDistance.PropertyChanged += OnNumericInputChanged;
        }

        public int Number { get; }

        public NumericInput MaxSecuringLoad { get; }
        public NumericInput VerticalAngle { get; }
        public NumericInput HorizontalAngle { get; }
        public NumericInput HorizontalDistance { get; }

        public int TransverseDirectionCode
        {
            get => _transverseDirectionCode;
            set { if (SetProperty(ref _transverseDirectionCode, value)) Changed?.Invoke(); }
        }

        public int LongitudinalDirectionCode
        {
            get => _longitudinalDirectionCode;
            set { if (SetProperty(ref _longitudinalDirectionCode, value)) Changed?.Invoke(); }
        }

        public event Action Changed;

        /// <summary>
        /// Only Input and Value notifications raise Changed; other property notifications from the
        /// inputs are ignored.
        /// </summary>
        private void OnNumericInputChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NumericInput.Input) || e.PropertyName == nameof(NumericInput.Value))
                Changed?.Invoke();
        }
    }
}
