/*
 * Messages for a number that fails to parse and for an empty required field.
 */
namespace LanriLor.Constants;

public static class ValidationMessages
{
    public const string InvalidNumberFormat = "Invalid number format";
    public const string RequiredField = "This field is required";
}
