namespace Cirrious.MvvmCross.ViewModels
{
    /// <summary>
    /// Base class of the view-model commands.
    /// </summary>
    public abstract class MvxCommandBase
    {
    }
}
