using System;
using System.Windows.Input;

namespace LorraRex.Command
{
	public class SimpleCommand : ICommand
	{
		private Action<object> _TargetExecuteMethod;
		private Func<object, bool> _TargetCanExecuteMethod;
		private ICommand cancelSearchCommand;
		private Action setLanguage;
		private Action<object, object> handleMainchat;

		public event EventHandler? CanExecuteChanged;

		/// <summary>
		/// 보낼수만 있는 SimpleCommand 생성자(버튼)
		/// </summary>
		/// <param name="executeMethod"></param>
		public SimpleCommand(Action<object> executeMethod)
		{
			_TargetExecuteMethod = executeMethod;
		}

		/// <summary>
		/// 버튼이벤트 생성자
		/// </summary>
		public SimpleCommand(Action<object> executeMethod, Func<object, bool> canExecuteMethod)
		{
			_TargetExecuteMethod = executeMethod;
			_TargetCanExecuteMethod = canExecuteMethod;
		}

		/// <summary>
		/// 다른 커맨드를 인자로 받는 생성자
		/// </summary>
		/// <param name="cancelSearchCommand">검색 취소 커맨드</param>
		public SimpleCommand(ICommand cancelSearchCommand)
		{
			this.cancelSearchCommand = cancelSearchCommand;
		}

		/// <summary>
		/// 버튼이벤트 생성자 핸들링메인챗
		/// </summary>
		public SimpleCommand(Action<object, object> handleMainchat)
		{
			this.handleMainchat = handleMainchat;
		}

		public bool CanExecute(object parameter)
		{
			if (_TargetCanExecuteMethod != null)
			{
				return _TargetCanExecuteMethod(parameter);
			}

			if (_TargetExecuteMethod != null)
			{
				return true;
			}

			return false;
		}

		// Beging the execution of the command with a parameter
		public void Execute(object parameter)
		{
			_TargetExecuteMethod?.Invoke(parameter);
		}

		public bool CanExecute(object? CanExecute, int a)
		{
			bool re;
			if (_TargetCanExecuteMethod != null)
			{
				re = _TargetCanExecuteMethod(CanExecute);
			}
			else
			{
				re = _TargetExecuteMethod != null;
				if (!re)
				{
					re = true;
				}
			}
			return re;
		}
	}

}
