/*
 * Abstract view-model base that adds nothing to the toolkit's ObservableObject change
 * notification.
 */
namespace RefDrop.ViewModels;

public abstract class ViewModelBase : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
}
