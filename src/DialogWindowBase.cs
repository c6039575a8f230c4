/*
 * Base class for dialogs that closes them once after a short delay and turns the Left and Right
 * keys into focus moves.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace KensakuKun
{
	/// <summary>
	/// ダイアログウィンドウの共通基底クラス
	/// ウィンドウを閉じる処理と入力挙動を一元化する。
	/// </summary>
	public abstract class DialogWindowBase : Window
	{
		protected bool _isClosing = false;

		/// <summary>
		/// ダイアログを遅延させて閉じる。
		/// </summary>
		/// <param name="dialogResult">ダイアログの結果</param>
		protected async Task CloseWithDelayAsync(bool dialogResult)
		{
			// Later calls return at once, so repeated clicks or keys cannot set the result twice.
			if (_isClosing) return;

			_isClosing = true;

			await Task.Delay(150);

			try
			{
				// Setting DialogResult throws when the window was not shown with ShowDialog, so
				// the catch falls back to Close.
				DialogResult = dialogResult;
			}
			catch
			{
				try { Close(); } catch { }
			}
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);

			// Marked handled, so these keys never reach the focused control.
			if (e.Key == Key.Left || e.Key == Key.Right)
			{
				FocusNavigationDirection direction = e.Key == Key.Left ? FocusNavigationDirection.Left : FocusNavigationDirection.Right;

				if (Keyboard.FocusedElement is FrameworkElement element)
				{
					element.MoveFocus(new TraversalRequest(direction));
				}

				e.Handled = true;
			}
		}
	}
}
