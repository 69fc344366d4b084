/*
 * Base for view models: SetProperty stores a changed value and raises PropertyChanged with the
 * caller's member name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace ZenlaLor.App.ViewModels;
/// <summary>
/// Equal values return false and raise no event.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged { public event PropertyChangedEventHandler? PropertyChanged; protected void OnPropertyChanged([CallerMemberName]string? property=null)=>PropertyChanged?.Invoke(this,new(property)); protected bool SetProperty<T>(ref T field,T value,[CallerMemberName]string? property=null){if(EqualityComparer<T>.Default.Equals(field,value))return false;field=value;OnPropertyChanged(property);return true;} }
