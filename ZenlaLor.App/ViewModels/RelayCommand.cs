/*
 * Wraps a delegate as an ICommand, with an optional predicate deciding whether it can run.
 */
using System.Windows.Input;
namespace ZenlaLor.App.ViewModels;
/// <summary>
/// Without a predicate it can always run; CanExecuteChanged fires only through
/// RaiseCanExecuteChanged.
/// </summary>
public sealed class RelayCommand:ICommand{private readonly Action<object?> execute;private readonly Func<bool>? canExecute;public event EventHandler? CanExecuteChanged;public RelayCommand(Action<object?> execute,Func<bool>? canExecute=null){this.execute=execute;this.canExecute=canExecute;}public bool CanExecute(object? parameter)=>canExecute?.Invoke()??true;public void Execute(object? parameter)=>execute(parameter);public void RaiseCanExecuteChanged()=>CanExecuteChanged?.Invoke(this,EventArgs.Empty);}
