/*
 * Filter condition that combines a comparison operator with a number typed as text, with
 * validation for data binding. Setting Input parses it with the invariant culture into Value;
 * blank or unparseable text gives null. Match compares a source number with Value. A filter with
 * no operator or no value lets every number pass. The indexer reports a format error only for
 * Input that is not blank and cannot be parsed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LanriLor.Utilities;

namespace LanriLor.Models
{
    public class NumericFilter : ModelBase, IDataErrorInfo
    {
        private NumericOperator _operator;
        private string? _input;
        private double? _value;

        public NumericOperator Operator
        {
            get => _operator;
            set => SetProperty(ref _operator, value);
        }

        public string? Input
        {
            get => _input;
            set
            {
                // Parsing runs only when the text actually changed, so assigning the same string
                // leaves a separately set Value untouched.
                if (SetProperty(ref _input, value))
                    ParseInput();
            }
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

        public double? Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public bool Match(double source)
        {
            if (Operator == NumericOperator.None || Value == null)
                return true;

            // Value is non-null after the guard, so these lifted comparisons give plain booleans.
            // Equal uses exact double equality on boxed values, so 0.1 + 0.2 does not match 0.3.
            // An unrecognised operator lets everything pass.
            return Operator switch
            {
                NumericOperator.GreaterThan => source > Value,
                NumericOperator.GreaterOrEqual => source >= Value,
                NumericOperator.LessThan => source < Value,
                NumericOperator.LessOrEqual => source <= Value,
                NumericOperator.Equal => Equals(source, Value),

                _ => true
            };
        }

        /// <summary>
        /// Clearing Input already nulls Value through parsing when Input held text. Setting Value
        /// directly also covers the case where Input was already null.
        /// </summary>
        public void Reset()
        {
            Operator = NumericOperator.None;
            Input = null;
            Value = null;
        }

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

        /// <summary>
        /// Reports no object-level error; validation happens per property through the indexer.
        /// </summary>
        public string? Error => null;
    }
}
