/*
 * Comparison operators for numbers; None comes first and so is the default value 0.
 */
namespace LanriLor.Models;

public enum NumericOperator
{
    None,
    GreaterThan,
    GreaterOrEqual,
    LessThan,
    LessOrEqual,
    Equal
}
