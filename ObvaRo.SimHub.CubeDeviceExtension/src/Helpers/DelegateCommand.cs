/*
 * Wraps a delegate as an ICommand that can always run. The generic form runs its action only when
 * the command parameter is a T, and neither form raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace ObvaRo.SimHub.CubeDeviceExtension.Helpers
{
	public class DelegateCommand : ICommand
	{
		private readonly Action _action;

		public DelegateCommand(Action action)
		{
			_action = action;
		}

		public bool CanExecute(object parameter) => true;

		public void Execute(object parameter)
		{
			_action.Invoke();
		}

#pragma warning disable CS0067
		/// <summary>
		/// The empty accessors store no subscribers, because CanExecute never changes its answer.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}
#pragma warning restore CS0067
	}

	public class DelegateCommand<T> : ICommand
	{
		private readonly Action<T> _action;

		public DelegateCommand(Action<T> action)
		{
			_action = action;
		}

		public bool CanExecute(object parameter) => true;

		public void Execute(object parameter)
		{
			// A null or wrongly typed parameter fails the pattern match and is silently ignored.
			if (parameter is T value)
				_action.Invoke(value);
		}

#pragma warning disable CS0067
		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}
#pragma warning restore CS0067
	}
}
