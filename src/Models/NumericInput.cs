/*
 * Text-backed number for data-bound entry fields. Setting Input parses it with the invariant
 * culture into a read-only Value, which is null for blank or unparseable text. HasError and the
 * validation indexer both flag text that is present but is not a number; blank input counts as
 * valid.
 */
using LanriLor.Utilities;
using System.ComponentModel;

namespace LanriLor.Models
{
    public class NumericInput : ModelBase, IDataErrorInfo
    {
        private string? _input;
        private double? _value;

        public string? Input
        {
            get => _input;
            set
            {
                if (SetProperty(ref _input, value))
                    ParseInput();
            }
        }

        public double? Value
        {
            get => _value;
            private set => SetProperty(ref _value, value);
        }

        private void ParseInput()
        {
            if (string.IsNullOrWhiteSpace(Input))
            {
                Value = null;
                return;
            }

            if (ParseUtils.TryParseDoubleInvariant(Input, out var result))
                Value = result;
            else
                Value = null;
        }

        /// <summary>
        /// For example, Input "abc" gives Value null and HasError true, while Input "" gives Value
        /// null and HasError false.
        /// </summary>
        public bool HasError
            => !string.IsNullOrWhiteSpace(Input) && Value == null;

        public string? this[string columnName]
        {
            get
            {
                if (columnName != nameof(Input) || string.IsNullOrWhiteSpace(Input))
                    return null;

                if (!ParseUtils.TryParseDoubleInvariant(Input, out _))
                    return "Invalid number format";

                return null;
            }
        }

        public string? Error => null;
    }
}
