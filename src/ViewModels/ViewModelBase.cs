using CommunityToolkit.Mvvm.ComponentModel;

namespace VelleRen.ViewModels;

public class ViewModelBase : ObservableObject
{
}
