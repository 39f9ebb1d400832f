/*
 * Button sets a custom message box can offer: a single OK button, or a Yes and No pair.
 */
namespace TelneBex.Presentation.Views;

public enum CustomMessageBoxButtons
{
    OK,
    YesNo
}
