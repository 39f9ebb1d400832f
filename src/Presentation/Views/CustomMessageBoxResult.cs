/*
 * Which button closed a custom message box: OK, Yes or No.
 */
namespace TelneBex.Presentation.Views;

public enum CustomMessageBoxResult
{
    OK,
    Yes,
    No
}
