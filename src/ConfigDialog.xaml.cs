/*
 * Shows the search settings in a dialog and writes them back to ConfigLoader.System. The
 * constructor copies the stored values into text boxes, formatting numbers with thousand
 * separators, and every handler strips commas before parsing. Save checks the fields in a fixed
 * order and stops at the first bad one with a message and focus on its box, so config changes only
 * when all fields pass. The result is persisted through the main window's view model when there is
 * one, otherwise through ConfigLoader.SaveConfig. Enter and Escape go through the same save and
 * cancel paths, guarded by the base class's _isClosing flag.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace KensakuKun
{
	/// <summary>
	/// 設定画面のコードビハインド
	/// </summary>
	public partial class ConfigDialog : DialogWindowBase
	{
		public int MaxProcessorCount { get; } = Environment.ProcessorCount;

		/// <summary>
		/// Converts bytes to MB by integer division, e.g. 17,179,869,184 bytes becomes 16,384. Read
		/// once at construction, while SaveBtn_Click reads it again when it checks.
		/// </summary>
		public long MaxMemoryAvailableMb { get; } = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024;

		public ConfigDialog()
		{
			InitializeComponent();
			WindowThemeHelper.ApplyTitleBarColor(this);
			// Drops any height set in markup so the window's height follows its content.
			ClearValue(FrameworkElement.HeightProperty);
			SizeToContent = SizeToContent.Height;
			// Lets bindings in the markup reach this dialog's own properties, such as
			// MaxProcessorCount.
			DataContext = this;
			Cursor = Cursors.Hand;
			MouseLeftButtonDown += (s, e) => DragMove();
			ResizeMode = ResizeMode.NoResize;
			// "N0" adds group separators, e.g. 10000 shows as "10,000" under a culture that uses
			// commas.
			WarnExcelCountBox.Text = ConfigLoader.System.WarnExcelCount.ToString("N0");
			MaxCheckFileBox.Text = ConfigLoader.System.MaxCheckFile.ToString("N0");
			MaxMemorySizeBox.Text = ConfigLoader.System.MaxMemorySizeMb.ToString("N0");
			MaxDisplayResultsBox.Text = ConfigLoader.System.MaxDisplayResults.ToString("N0");
			ExcludeDirectoriesBox.Text = ConfigLoader.System.ExcludeDirectories;
			MaxParallelismBox.Text = ConfigLoader.System.MaxDegreeOfParallelism.ToString("N0");
			PageSizeBox.Text = ConfigLoader.System.PageSize.ToString("N0");
			SaveDisplayColumnsCheck.IsChecked = ConfigLoader.System.SaveDisplayColumns;
			SaveExcelColumnsCheck.IsChecked = ConfigLoader.System.SaveExcelColumns;
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			// The base class has already handled Left and Right, so those keys stop here.
			if (e.Handled) return;

			if (e.Key == Key.Escape)
			{
				if (!_isClosing) CancelBtn_Click(this, new RoutedEventArgs());
				// Marked handled even while closing, so the key never reaches the focused control.
				e.Handled = true;
			}
			else if (e.Key == Key.Enter)
			{
				if (!_isClosing)
				{
					// Commits the focused text box before saving, so the value being typed is
					// included in the save.
					GlobalShortcutHandler.CommitFocusedTextBox();
					SaveBtn_Click(this, new RoutedEventArgs());
				}
				e.Handled = true;
			}
		}

		private void IncParallelism_Click(object sender, RoutedEventArgs e)
		{
			if (int.TryParse(MaxParallelismBox.Text.Replace(",", ""), out int current))
			{
				// Caps the value at the processor count: with 8 processors, "7" becomes "8", and
				// "8" stays "8".
				if (current < MaxProcessorCount)
				{
					MaxParallelismBox.Text = (current + 1).ToString("N0");
				}
			}
			else
			{
				// Unparsable text, including an empty box, restarts the count at 1.
				MaxParallelismBox.Text = "1";
			}
		}

		private void DecParallelism_Click(object sender, RoutedEventArgs e)
		{
			if (int.TryParse(MaxParallelismBox.Text.Replace(",", ""), out int current))
			{
				// The floor is 1, so "1" stays "1".
				if (current > 1)
				{
					MaxParallelismBox.Text = (current - 1).ToString("N0");
				}
			}
			else
			{
				MaxParallelismBox.Text = "1";
			}
		}

		private void ResetDefaultBtn_Click(object sender, RoutedEventArgs e)
		{
			WarnExcelCountBox.Text = "1,000";
			MaxCheckFileBox.Text = "10,000";
			MaxMemorySizeBox.Text = "4,096";
			MaxDisplayResultsBox.Text = "10,000";
			ExcludeDirectoriesBox.Text = ".git, .svn, .github, .dropbox.cache, OneDriveTemp";
			MaxParallelismBox.Text = MaxProcessorCount.ToString("N0");
			SaveDisplayColumnsCheck.IsChecked = true;
			SaveExcelColumnsCheck.IsChecked = true;
		}

		private async void SaveBtn_Click(object sender, RoutedEventArgs e)
		{
			string warn = WarnExcelCountBox.Text.Replace(",", "");

			// Minimums are 300 here, 100 for check files, results and page size, and 512 for
			// memory.
			if (!int.TryParse(warn, out int warnVal) || warnVal < 300)
			{
				MessageDialog.Show(this, "検索警告ファイル数には300以上の数値を入力してください", "入力エラー", MessageDialog.MessageType.Ok);
				WarnExcelCountBox.Focus();
				return;
			}

			string checkStr = MaxCheckFileBox.Text.Replace(",", "");

			if (!int.TryParse(checkStr, out int checkVal) || checkVal < 100)
			{
				MessageDialog.Show(this, "最大チェックファイル数には100以上の数値を入力してください", "入力エラー", MessageDialog.MessageType.Ok);
				MaxCheckFileBox.Focus();
				return;
			}

			string memoryStr = MaxMemorySizeBox.Text.Replace(",", "");

			if (!long.TryParse(memoryStr, out long memoryVal) || memoryVal < 512)
			{
				MessageDialog.Show(this, "メモリ閾値には512以上の数値を入力してください", "入力エラー", MessageDialog.MessageType.Ok);
				MaxMemorySizeBox.Focus();
				return;
			}

			long totalMemoryMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024;

			// The upper bound follows the current available memory, e.g. "8,192" passes when
			// 16,384 MB is available.
			if (memoryVal > totalMemoryMb)
			{
				MessageDialog.Show(this, $"メモリ閾値はOSの実装メモリ（{totalMemoryMb:N0} MB）以下に設定してください", "入力エラー", MessageDialog.MessageType.Ok);
				MaxMemorySizeBox.Focus();
				return;
			}

			string resultStr = MaxDisplayResultsBox.Text.Replace(",", "");

			if (!int.TryParse(resultStr, out int resultVal) || resultVal < 100)
			{
				MessageDialog.Show(this, "最大表示件数には100以上の数値を入力してください", "入力エラー", MessageDialog.MessageType.Ok);
				MaxDisplayResultsBox.Focus();
				return;
			}

			string parallelStr = MaxParallelismBox.Text.Replace(",", "");

			// Parallelism must be 1 to MaxProcessorCount inclusive, the same range the step
			// buttons keep.
			if (!int.TryParse(parallelStr, out int parallelVal) || parallelVal < 1 || parallelVal > MaxProcessorCount)
			{
				MessageDialog.Show(this, $"最大並列処理数には 1 ～ {MaxProcessorCount} の数値を入力してください", "入力エラー", MessageDialog.MessageType.Ok);
				MaxParallelismBox.Focus();
				return;
			}

			string pageStr = PageSizeBox.Text.Replace(",", "");

			if (!int.TryParse(pageStr, out int pageVal) || pageVal < 100)
			{
				MessageDialog.Show(this, "1ページの表示件数には100以上の数値を入力してください", "入力エラー", MessageDialog.MessageType.Ok);
				PageSizeBox.Focus();
				return;
			}

			ConfigLoader.System.WarnExcelCount = warnVal;
			ConfigLoader.System.MaxCheckFile = checkVal;
			ConfigLoader.System.MaxMemorySizeMb = memoryVal;
			ConfigLoader.System.MaxDisplayResults = resultVal;
			// The exclude list is saved as typed, without validation.
			ConfigLoader.System.ExcludeDirectories = ExcludeDirectoriesBox.Text;
			ConfigLoader.System.MaxDegreeOfParallelism = parallelVal;
			ConfigLoader.System.PageSize = pageVal;
			// An indeterminate (null) check state is stored as false.
			ConfigLoader.System.SaveDisplayColumns = SaveDisplayColumnsCheck.IsChecked ?? false;
			ConfigLoader.System.SaveExcelColumns = SaveExcelColumnsCheck.IsChecked ?? false;

			// With a MainViewModel on the main window, persistence goes through its sync methods;
			// otherwise the config is saved directly.
			if (Application.Current.MainWindow?.DataContext is MainViewModel vm)
			{
				vm.SyncFavoritesFromConfig();
				vm.SyncConfigAndSave();
			}
			else
			{
				ConfigLoader.SaveConfig();
			}

			// Closes with a true dialog result only after every value has been written.
			await CloseWithDelayAsync(true);
		}

		private async void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			await CloseWithDelayAsync(false);
		}
	}
}
